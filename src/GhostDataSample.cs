using UnityEngine;

/// <summary>
/// One recorded moment of a ghost's kart.
/// </summary>
public class GhostDataSample
{
    public Vector3 position;
    public Quaternion rotation;
    public float input;
    public bool isDrifting;
    public bool isDriftBoostOn;
    public bool isPadBoostOn;
    public bool isItemBoostOn;
    public bool isLandingBoostOn;
    public int boostStage;
    public int sparkStage;
}
