using UnityEngine;

/// <summary>
/// How a ground surface drives: speed, grip and acceleration factors, drift and reset rules.
/// </summary>
[CreateAssetMenu(fileName = "SurfaceDef", menuName = "Track/SurfaceDef", order = 1)]
public class SurfaceDef : ScriptableObject
{
    public enum SurfaceID
    {
        ROAD,
        GRASS,
        SAND,
        RESET
    }

    public SurfaceID surfaceID = SurfaceID.ROAD;
    public float speedMultiplier = 1f;
    public float frictionMultiplier = 1f;
    public float accelerationMultiplier = 1f;
    public bool canStartDriftNormal = true;
    public bool ignoreAngleLimit;
    public bool overrideSurface;
    public float overrideSurfaceLength = 1f;
    public Material tireMarkMaterial;
}
