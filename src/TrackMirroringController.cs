using UnityEngine;

/// <summary>
/// A track scene's mirror switch: a career level can be raced mirrored, shown flipped left to
/// right, so steering input and name tags flip with it.
/// </summary>
public class TrackMirroringController : MonoBehaviour
{
    public static TrackMirroringController Instance;

    public bool mirrored;

    void Awake()
    {
        Instance = this;
        if (GameManager.gameType == GameType.CAREER && GameManager.careerLevel != null)
        {
            mirrored = GameManager.careerLevel.mirroredTrack;
        }
        Debug.Log("track mirrored: " + mirrored);
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
