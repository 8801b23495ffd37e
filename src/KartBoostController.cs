/*
 * Tracks every running boost in one dictionary keyed by type, so at most one boost of each type
 * runs and a repeat only extends it. Drift events, landings, pad triggers and item or ghost calls
 * all go through StartBoost, which fires OnBoostStart only for a new type. ManualFixedUpdate
 * counts the timers down, removes expired ones through EndBoost and writes the largest multipliers
 * of those left into the settings. Spark stages come from seconds spent drifting and become a
 * drift boost when the drift ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the kart's boosts: drift sparks build stages from DriftController's events and a normal
/// drift end boosts by the stage reached; pads, landings after a jump, items and ghost replays
/// boost too. Active boosts raise max speed and acceleration through KartPhysicsSettings.
/// </summary>
public class KartBoostController : MonoBehaviour
{
    [Serializable]
    public class BoostDef
    {
        public BoostType type;
        public float speedMultiplier = 1.2f;
        public float accelerationMultiplier = 2f;
        public float offroadMultiplier;
        public float intensity = 1f;
        public float length = 1f;

        public BoostDef()
        {
        }

        public BoostDef(BoostType type, float speed, float acceleration, float offroad, float intensity, float length)
        {
            this.type = type;
            speedMultiplier = speed;
            accelerationMultiplier = acceleration;
            offroadMultiplier = offroad;
            this.intensity = intensity;
            this.length = length;
        }
    }

    /// <summary>
    /// timer holds the seconds left; ghost boosts never count down and stay until EndGhostBoost or
    /// ClearBoosts removes them.
    /// </summary>
    private class ActiveBoost
    {
        public BoostDef def;
        public float timer;
        public bool interruptible;
        public bool ghost;
    }

    public List<BoostDef> boostDefs = new List<BoostDef>
    {
        new BoostDef(BoostType.DRIFT_SMALL, 1.15f, 2f, 0f, 0.4f, 0.6f),
        new BoostDef(BoostType.DRIFT_MEDIUM, 1.2f, 2.5f, 0f, 0.7f, 1f),
        new BoostDef(BoostType.DRIFT_LARGE, 1.25f, 3f, 0f, 1f, 1.5f),
        new BoostDef(BoostType.PAD, 1.3f, 3f, 1f, 1f, 1f),
        new BoostDef(BoostType.LAND, 1.1f, 2f, 0f, 0.3f, 0.5f),
        new BoostDef(BoostType.ITEM, 1.35f, 3f, 1f, 1f, 1.3f)
    };
    /// <summary>
    /// Drift seconds needed for each spark stage.
    /// </summary>
    public List<float> sparkStageTimes = new List<float> { 0.5f, 1.2f, 2.2f };
    public float landBoostMinAirTime = 0.5f;
    public float fadeOutTime = 0.3f;
    public string boostPadTag = "boost";

    public event Action<BoostType> OnBoostStart;
    public event Action<BoostType> OnBoostEnd;
    public event Action<float> OnBoostUpdate;
    public event Action<int> OnSparkStateChanged;

    public int CurrentSparkStage { get; private set; } = -1;
    public int CurrentBoostStageIndex { get; private set; } = -1;

    private readonly Dictionary<BoostType, ActiveBoost> active = new Dictionary<BoostType, ActiveBoost>();
    /// <summary>
    /// Reused each step to collect expired types, since the dictionary can't be changed while it is
    /// being enumerated.
    /// </summary>
    private readonly List<BoostType> ended = new List<BoostType>();
    private KartPhysicsSettings settings;
    private KartPhysicsController kartPhysics;
    private DriftController driftController;
    private MultiplayerCar multiplayerCar;
    private float sparkTimer;
    /// <summary>
    /// Seconds airborne, summed by ManualFixedUpdate and zeroed on grounded steps. A landing earns
    /// a boost only if the ground event arrives before the next step clears this value.
    /// </summary>
    private float airTime;

    void Awake()
    {
        settings = GetComponent<KartPhysicsSettings>();
        kartPhysics = GetComponent<KartPhysicsController>();
        driftController = GetComponent<DriftController>();
        multiplayerCar = GetComponent<MultiplayerCar>();
    }

    void Start()
    {
        // Awake must have found DriftController and KartPhysicsController on the same object, or
        // these subscriptions throw.
        driftController.OnDriftStart += OnDriftStart;
        driftController.OnDriftStay += OnDriftStay;
        driftController.OnDriftEnd += OnDriftEnd;
        kartPhysics.OnGroundStateChanged += OnGroundStateChanged;
    }

    void OnDestroy()
    {
        if (driftController != null)
        {
            driftController.OnDriftStart -= OnDriftStart;
            driftController.OnDriftStay -= OnDriftStay;
            driftController.OnDriftEnd -= OnDriftEnd;
        }
        if (kartPhysics != null)
        {
            kartPhysics.OnGroundStateChanged -= OnGroundStateChanged;
        }
    }

    public static BoostEffect GetBoostEffect(BoostType type)
    {
        switch (type)
        {
            case BoostType.DRIFT_SMALL:
            case BoostType.LAND:
                return BoostEffect.SMALL;
            case BoostType.DRIFT_MEDIUM:
            case BoostType.PAD:
                return BoostEffect.MEDIUM;
            default:
                return BoostEffect.LARGE;
        }
    }

    /// <summary>
    /// Counts down the boosts, ends those that ran out and writes the strongest active boost into
    /// the physics settings. Called once per fixed step by MultiplayerCar.
    /// </summary>
    public void ManualFixedUpdate(float fixedDeltaTime)
    {
        airTime = kartPhysics.IsGrounded ? 0f : airTime + fixedDeltaTime;
        // Multipliers don't stack: each is the maximum over active boosts, defaulting to 1, 1, 0
        // and 0 when none runs. A pad and a small drift boost together give speed 1.3, not 1.3
        // times 1.15.
        float speed = 1f, accel = 1f, offroad = 0f, intensity = 0f;
        ended.Clear();
        foreach (ActiveBoost boost in active.Values)
        {
            if (!boost.ghost)
            {
                boost.timer -= fixedDeltaTime;
                if (boost.timer <= 0f)
                {
                    ended.Add(boost.def.type);
                    continue;
                }
            }
            speed = Mathf.Max(speed, boost.def.speedMultiplier);
            accel = Mathf.Max(accel, boost.def.accelerationMultiplier);
            offroad = Mathf.Max(offroad, boost.def.offroadMultiplier);
            // Intensity fades over the last fadeOutTime seconds: with 0.3 and 0.15 s left, a
            // strength of 1 reports 0.5.
            intensity = Mathf.Max(intensity, boost.def.intensity * (boost.ghost ? 1f : Mathf.Clamp01(boost.timer / fadeOutTime)));
        }
        // OnBoostEnd fires here, before this step's multipliers are written to the settings.
        for (int i = 0; i < ended.Count; i++)
        {
            EndBoost(ended[i]);
        }
        settings.boostSpeedMultiplier = speed;
        settings.boostAccelerationMultiplier = accel;
        settings.offroadBoostMultiplier = offroad;
        if (OnBoostUpdate != null)
        {
            OnBoostUpdate(intensity);
        }
    }

    /// <summary>
    /// An interruptible item boost (the explosive boost's wait) is replaced by the next one;
    /// otherwise a running boost of the type keeps the longer of the two times.
    /// </summary>
    public void StartItemBoost(BoostType type, float length, bool interruptible)
    {
        // StartBoost alone keeps the longer time. With 1 s left on a normal item boost, a new
        // normal one of 0.5 s leaves 1 s, while an interruptible one of 0.5 s sets exactly 0.5 s.
        ActiveBoost boost = StartBoost(type, length);
        if (boost.interruptible || interruptible)
        {
            boost.timer = length;
        }
        // The latest call's flag decides whether the next item boost may replace this time.
        boost.interruptible = interruptible;
    }

    public void StartPadBoost()
    {
        StartBoost(BoostType.PAD, GetDef(BoostType.PAD).length);
    }

    public void StartGhostBoost(BoostType type)
    {
        // Length 0 with the ghost flag keeps the boost at full intensity until EndGhostBoost. If a
        // timed boost of the type is running, it becomes a ghost one too and stops counting down.
        StartBoost(type, 0f).ghost = true;
    }

    public void EndGhostBoost(BoostType type)
    {
        // A timed boost of the same type is left running.
        if (active.ContainsKey(type) && active[type].ghost)
        {
            EndBoost(type);
        }
    }

    public void ClearBoosts()
    {
        // Keys are copied first because EndBoost removes each one from the dictionary.
        foreach (BoostType type in new List<BoostType>(active.Keys))
        {
            EndBoost(type);
        }
        // Written here too, so the settings are neutral without waiting for the next
        // ManualFixedUpdate.
        settings.boostSpeedMultiplier = 1f;
        settings.boostAccelerationMultiplier = 1f;
        settings.offroadBoostMultiplier = 0f;
    }

    public bool IsBoosting()
    {
        return active.Count > 0;
    }

    public void GetBoostStatuses(ref bool drift, ref bool pad, ref bool item, ref bool land)
    {
        drift = active.ContainsKey(BoostType.DRIFT_SMALL) || active.ContainsKey(BoostType.DRIFT_MEDIUM) || active.ContainsKey(BoostType.DRIFT_LARGE);
        pad = active.ContainsKey(BoostType.PAD);
        item = active.ContainsKey(BoostType.ITEM);
        land = active.ContainsKey(BoostType.LAND);
    }

    private BoostDef GetDef(BoostType type)
    {
        // A type missing from boostDefs gets the default BoostDef: speed 1.2, acceleration 2, no
        // offroad, intensity 1 and 1 s.
        return boostDefs.Find(d => d.type == type) ?? new BoostDef { type = type };
    }

    private ActiveBoost StartBoost(BoostType type, float length)
    {
        ActiveBoost boost;
        if (active.TryGetValue(type, out boost))
        {
            // A repeat keeps the longer remaining time and does not fire OnBoostStart again.
            boost.timer = Mathf.Max(boost.timer, length);
            return boost;
        }
        boost = new ActiveBoost { def = GetDef(type), timer = length };
        active[type] = boost;
        if (OnBoostStart != null)
        {
            OnBoostStart(type);
        }
        return boost;
    }

    private void EndBoost(BoostType type)
    {
        active.Remove(type);
        // Relies on the drift types being the lowest BoostType values; the stage index is cleared
        // only once no drift boost is left.
        if (type <= BoostType.DRIFT_LARGE && !active.ContainsKey(BoostType.DRIFT_SMALL) && !active.ContainsKey(BoostType.DRIFT_MEDIUM) && !active.ContainsKey(BoostType.DRIFT_LARGE))
        {
            CurrentBoostStageIndex = -1;
        }
        if (OnBoostEnd != null)
        {
            OnBoostEnd(type);
        }
    }

    private void SetSparkStage(int stage)
    {
        if (stage != CurrentSparkStage)
        {
            CurrentSparkStage = stage;
            if (OnSparkStateChanged != null)
            {
                OnSparkStateChanged(stage);
            }
        }
    }

    private void OnDriftStart()
    {
        sparkTimer = 0f;
        SetSparkStage(-1);
    }

    private void OnDriftStay(float sidewaysSpeed)
    {
        // Adds one fixed step per call, so it assumes one call per physics step.
        sparkTimer += Time.fixedDeltaTime;
        int stage = -1;
        // Finds the highest stage whose time has passed: with 0.5, 1.2 and 2.2, a timer of 1.3
        // gives stage 1, and anything under 0.5 gives -1.
        while (stage + 1 < sparkStageTimes.Count && sparkTimer >= sparkStageTimes[stage + 1])
        {
            stage++;
        }
        SetSparkStage(stage);
    }

    /// <summary>
    /// Only a normal end releases the sparks as a boost; a forced end (damage, too slow, off the
    /// road) loses them.
    /// </summary>
    private void OnDriftEnd(bool normalEnd)
    {
        // Capped at 2 because only three drift boost types start at DRIFT_SMALL; stage times past
        // the third give no bigger boost.
        int stage = Mathf.Min(CurrentSparkStage, 2);
        SetSparkStage(-1);
        sparkTimer = 0f;
        if (normalEnd && stage >= 0)
        {
            // Relies on DRIFT_SMALL, DRIFT_MEDIUM and DRIFT_LARGE being consecutive enum values,
            // so stage 1 gives DRIFT_MEDIUM.
            BoostType type = BoostType.DRIFT_SMALL + stage;
            StartBoost(type, GetDef(type).length);
            CurrentBoostStageIndex = stage;
        }
    }

    private void OnGroundStateChanged(bool grounded)
    {
        if (grounded && airTime >= landBoostMinAirTime && !IsGhost())
        {
            StartBoost(BoostType.LAND, GetDef(BoostType.LAND).length);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag(boostPadTag) && !IsGhost())
        {
            StartPadBoost();
        }
    }

    private bool IsGhost()
    {
        // Only non-bot ghost players count here; their karts get no pad or landing boosts from
        // this component.
        return multiplayerCar != null && multiplayerCar.Player != null && multiplayerCar.Player.IsGhost && !multiplayerCar.Player.IsBot;
    }
}
