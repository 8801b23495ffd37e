/*
 * A marker component with no members of its own.
 */
using UnityEngine;

public class DriftChallengeSurface : MonoBehaviour
{
}
