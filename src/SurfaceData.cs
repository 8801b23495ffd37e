using UnityEngine;

/// <summary>
/// Put on a track collider: its surface, whether it is road, a moving platform or a drift
/// challenge area.
/// </summary>
public class SurfaceData : MonoBehaviour
{
    public SurfaceDef surfaceDef;
    public bool isRoad;
    public bool isDynamic;
    public bool isDriftChallenge;
    public Transform dynamicRoot;
}
