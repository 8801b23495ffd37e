/*
 * Holds the list of camera paths available on one object.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraPathSet : MonoBehaviour
{
    public List<CameraPathHelper> cameraPaths;
}
