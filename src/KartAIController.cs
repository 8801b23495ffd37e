using UnityEngine;

/// <summary>
/// Drives a kart while active: full throttle, steering at a point ahead in its lane of the AI path
/// (DrivingLaneController), taking a shortcut when it holds a boost, and runs its item use (WeaponAIController).
/// Sits on a child of the kart, beside the lane and weapon controllers.
/// </summary>
public class KartAIController : MonoBehaviour
{
    public AIDef aiDef;
    public float lookAhead = 12f;
    // The angle to the target at which the steering is full.
    public float fullSteerAngle = 30f;
    public float steerSpeed = 6f;
    // How far ahead, in track units, the bend measured as RoadAngle reaches.
    public float roadAngleDistance = 30f;

    [HideInInspector] public float RoadAngle;
    [HideInInspector] public float FakeSteering;
    // Spline percent to the start of the next shortcut, 1 when the track has none.
    [HideInInspector] public float DistToClosestShortcut = 1f;

    bool active;
    bool init;
    Transform kart;
    KartPhysicsSettings settings;
    LapCheck lapCheck;
    WeaponController weaponController;
    DrivingLaneController drivingLane;
    WeaponAIController weaponAI;
    SplineSampler sampler;
    ShortcutDef nextShortcut;
    ShortcutDef decidedShortcut;
    ShortcutDef takenShortcut;

    void Init()
    {
        if (init)
        {
            return;
        }
        init = true;
        settings = GetComponentInParent<KartPhysicsSettings>();
        kart = settings.transform;
        lapCheck = GetComponentInParent<LapCheck>();
        weaponController = GetComponentInParent<WeaponController>();
        drivingLane = GetComponent<DrivingLaneController>();
        weaponAI = GetComponent<WeaponAIController>();
        sampler = SceneReferences.Instance.defaultSplineSampler;
    }

    public void ActivateAI(bool activate)
    {
        Init();
        active = activate;
        if (activate)
        {
            drivingLane.SetDifficulty(aiDef);
        }
        else
        {
            settings.steerInput = 0f;
        }
        Debug.Log(kart.name + " AI " + (activate ? "on" : "off"));
    }

    public bool IsAIActive()
    {
        return active;
    }

    public float GetItemDifficulty()
    {
        return drivingLane.GetDifficulty();
    }

    void LateUpdate()
    {
        if (!active)
        {
            return;
        }
        drivingLane.ManualLateUpdate();
        Drive();
        if (weaponAI != null)
        {
            weaponAI.ManualLateUpdate();
        }
    }

    void Drive()
    {
        float length = sampler.SplineLength;
        float percent = lapCheck.GetSplineData().GetPercent();
        UpdateShortcuts(percent);

        Vector3 target;
        if (takenShortcut != null)
        {
            SplineSampler shortcutSampler = takenShortcut.sampler;
            float shortcutPercent = shortcutSampler.Project(kart.position, 0f, 1f).GetPercent();
            target = shortcutSampler.Evaluate(Mathf.Min(1f, shortcutPercent + lookAhead / shortcutSampler.SplineLength)).GetPosition();
            if (shortcutPercent > 0.98f)
            {
                takenShortcut = null;
            }
        }
        else
        {
            MySplineResult ahead = sampler.Evaluate(Mathf.Repeat(percent + lookAhead / length, 1f));
            target = drivingLane.GetLane(ahead);
            if (target == Vector3.zero)
            {
                target = ahead.GetPosition();
            }
        }

        Vector3 dir = target - kart.position;
        float angle = Mathf.Atan2(Vector3.Dot(dir, kart.right), Vector3.Dot(dir, kart.forward)) * Mathf.Rad2Deg;
        float steer = Mathf.Clamp(angle / fullSteerAngle, -1f, 1f);
        settings.accelerationInput = 1f;
        settings.steerInput = Mathf.MoveTowards(settings.steerInput, steer, Time.deltaTime * steerSpeed);
        FakeSteering = Mathf.Lerp(FakeSteering, steer, Time.deltaTime * 8f);

        Vector3 now = lapCheck.GetSplineData().GetDirection();
        Vector3 later = sampler.Evaluate(Mathf.Repeat(percent + roadAngleDistance / length, 1f)).GetDirection();
        RoadAngle = Vector3.Angle(now, later);
    }

    /// <summary>
    /// Finds the next shortcut; close to it the driver decides once whether to take it, which it does
    /// when holding a boost and its item skill allows, saving the boost for it.
    /// </summary>
    void UpdateShortcuts(float percent)
    {
        DistToClosestShortcut = 1f;
        if (SceneReferences.Instance.shortcuts == null)
        {
            return;
        }
        foreach (ShortcutDef s in SceneReferences.Instance.shortcuts)
        {
            float dist = Mathf.Repeat(s.startPercent - percent, 1f);
            if (dist < DistToClosestShortcut)
            {
                DistToClosestShortcut = dist;
                nextShortcut = s;
            }
        }
        if (nextShortcut == null || DistToClosestShortcut * sampler.SplineLength > lookAhead)
        {
            decidedShortcut = null;
            return;
        }
        if (nextShortcut == decidedShortcut)
        {
            return;
        }
        decidedShortcut = nextShortcut;
        if (weaponAI != null && weaponController.HasBoost() && Random.value < GetItemDifficulty())
        {
            takenShortcut = nextShortcut;
            weaponAI.SetUseBoostAtShortcut();
        }
    }
}
