/*
 * Drives three audio sources from the parent kart's components each frame. The physics, drift and
 * boost controllers must sit on this object or a parent. The boost sound plays once per new boost
 * type through OnBoostStart.
 */
using UnityEngine;

/// <summary>
/// The kart's own sounds: the engine's pitch follows the speed, a skid loop plays while drifting
/// on the ground and a boost sound plays when a boost starts.
/// </summary>
public class KartSoundController : MonoBehaviour
{
    public AudioSource engineSource;
    public AudioSource driftSource;
    public AudioSource boostSource;
    public float minPitch = 0.8f;
    public float maxPitch = 1.8f;
    public float volume = 0.6f;

    private KartPhysicsController kartPhysics;
    private DriftController driftController;
    private KartBoostController boostController;

    void Start()
    {
        kartPhysics = GetComponentInParent<KartPhysicsController>();
        driftController = GetComponentInParent<DriftController>();
        boostController = GetComponentInParent<KartBoostController>();
        boostController.OnBoostStart += OnBoostStart;
        engineSource.loop = true;
        driftSource.loop = true;
        engineSource.Play();
    }

    void OnDestroy()
    {
        if (boostController != null)
        {
            boostController.OnBoostStart -= OnBoostStart;
        }
    }

    void Update()
    {
        // Volume is reapplied every frame, so a change to the master volume takes effect at once.
        float v = volume * SoundManager.masterVolume;
        engineSource.volume = v;
        driftSource.volume = v;
        boostSource.volume = v;
        // A speed fraction of 0.5 gives pitch 1.3, between 0.8 and 1.8; values outside 0 to 1 are
        // clamped.
        engineSource.pitch = Mathf.Lerp(minPitch, maxPitch, Mathf.Clamp01(kartPhysics.GetSpeedT()));
        bool skid = driftController.IsDrifting() && kartPhysics.IsGrounded;
        // Play and Stop run only on a change, so the loop isn't restarted every frame.
        if (skid && !driftSource.isPlaying)
        {
            driftSource.Play();
        }
        else if (!skid && driftSource.isPlaying)
        {
            driftSource.Stop();
        }
    }

    void OnBoostStart(BoostType type)
    {
        boostSource.Play();
    }
}
