/*
 * Holds a kart's tuning values and the inputs written into it each step, and combines them into
 * the effective max speed, acceleration, turn rate, friction and sidestep. Other components write
 * the public fields: KartBatteryController sets batterySpeedMultiplier every fixed step, and
 * KartCharacterController reads steerInput plus steerOffset. Getters compute on each call, so they
 * reflect the latest writes. Where air differs, a grounded flag picks the ground value or that
 * value times the air multiplier.
 */
using UnityEngine;

/// <summary>
/// The kart's driving values and its current inputs. Drift, boosts and upgrades change what the
/// getters return, and KartPhysicsController reads only through them.
/// </summary>
public class KartPhysicsSettings : MonoBehaviour
{
    [Header("Input")]
    public float accelerationInput;
    public float steerInput;
    public float steerOffset;
    public float sidestepInput;
    public float steeringMultiplier = 1f;

    [Header("Speed")]
    public float maxSpeed = 35f;
    public float acceleration = 40f;
    public float airAccelerationMultiplier = 0.3f;
    public float accelerationDriftMultiplier = 1f;

    [Header("Boost and battery, set by KartBoostController and KartBatteryController")]
    public float boostSpeedMultiplier = 1f;
    public float boostAccelerationMultiplier = 1f;
    public float offroadBoostMultiplier;
    public float batterySpeedMultiplier = 1f;

    [Header("Steering")]
    public float steering = 110f;
    public float airSteeringMultiplier = 0.5f;
    public float sidestep = 6f;
    public float airSidestepMultiplier = 0.3f;

    [Header("Friction")]
    public float normalFriction = 0.25f;
    public float driftFriction = 0.15f;
    public float friction = 0.25f;
    public float frictionMultiplier = 1f;
    public float airFriction = 0.02f;
    public float frictionLimit = 0.02f;

    [Header("Gravity and ground")]
    public float gravity = -25f;
    public float gravityMultiplier = 1f;
    public float hardHitDistance = 0.2f;
    public float smoothHitDistance = 0.6f;

    [Header("Collision")]
    public float collisionPenaltyThreshold = 0.5f;
    public Collider hitCollider;

    [Header("Upgrades: levels in KartUpgradeType order")]
    public int[] upgradeLevels = new int[4];
    public float speedPerLevel = 0.02f;
    public float accelerationPerLevel = 0.05f;
    public float handlingPerLevel = 0.03f;

    private float Upgrade(KartUpgradeType type, float perLevel)
    {
        int i = (int)type;
        // A null array or an index past its end counts as level 0, so the factor is 1. Example:
        // SPEED at level 5 with 0.02 per level gives 1.1.
        return 1f + (upgradeLevels != null && i < upgradeLevels.Length ? upgradeLevels[i] : 0) * perLevel;
    }

    public float GetMaxSpeed()
    {
        // Example: 35 with no boost, a half-full battery at bonus 0.1 (1.05) and SPEED level 5
        // (1.1) gives about 40.4.
        return maxSpeed * boostSpeedMultiplier * batterySpeedMultiplier * Upgrade(KartUpgradeType.SPEED, speedPerLevel);
    }

    public float GetAcceleration(bool grounded)
    {
        // The acceleration scales linearly with accelerationInput, so zero input gives zero and a
        // negative input gives a negative value.
        float a = acceleration * accelerationInput * accelerationDriftMultiplier * boostAccelerationMultiplier * Upgrade(KartUpgradeType.ACCELERATION, accelerationPerLevel);
        return grounded ? a : a * airAccelerationMultiplier;
    }

    /// <summary>
    /// Turn rate in degrees per second, from the steer input plus the drift's steer offset.
    /// </summary>
    public float GetSteering(bool grounded)
    {
        // The sum of the inputs is not clamped here, so a drift offset can push the turn rate past
        // the full-input value.
        float s = (steerInput + steerOffset) * steering * steeringMultiplier * Upgrade(KartUpgradeType.HANDLING, handlingPerLevel);
        return grounded ? s : s * airSteeringMultiplier;
    }

    /// <summary>
    /// Share of the sideways speed taken away per 50 Hz step once it passes the friction limit.
    /// </summary>
    public float GetFriction(bool grounded)
    {
        // Only the grounded value is clamped to 0..1; airFriction is returned as set.
        return grounded ? Mathf.Clamp01(friction * frictionMultiplier) : airFriction;
    }

    public float GetSideStep(bool grounded)
    {
        return grounded ? sidestep : sidestep * airSidestepMultiplier;
    }
}
