/*
 * Decides when a kart is drifting and, each physics step, writes drift friction, acceleration and
 * steering values into KartPhysicsSettings. ManualFixedUpdate routes by owner. Replay ghosts that
 * are not bots return early, because their drift state arrives through HandleGhostDrift. Players
 * not marked IsOtherPlayer go through HandleDrift. Karts without a MultiplayerCar use
 * SimpleHandleDrift, which applies effects but never starts a drift itself. HandleDrift refreshes
 * wheel counts, starts a drift when CanStartDrift holds and sideways speed passes a threshold, and
 * ends it on low sideways speed, changed input, or a ForceEndDrift condition held long enough.
 * Listeners get OnDriftStart, OnDriftStay with sideways speed, and OnDriftEnd with whether the end
 * was normal.
 */
using System;
using UnityEngine;

public class DriftController : MonoBehaviour
{
    public event Action OnDriftStart;
    public event Action<float> OnDriftStay;
    public event Action<bool> OnDriftEnd;

    private bool drifting;
    private int driftDirection;
    /// <summary>
    /// Multiplies the sign of the steer offset; it stays 1 here.
    /// </summary>
    private int mirroredValue = 1;
    private float directionTimer;
    /// <summary>
    /// Seconds a ForceEndDrift condition must hold continuously before the drift ends as not
    /// normal.
    /// </summary>
    private float forceEndDriftTime = 0.4f;

    private KartPhysicsController kartPhysics;
    private KartPhysicsSettings physicsSettings;
    private KartInputController kartInput;
    private MultiplayerCar multiplayerCar;
    private DamageController damageController;

    private bool init = false;
    private float forceEndDriftTimer;
    /// <summary>
    /// Value from 0 to 1 measuring recent airtime. It rises by the step while airborne, falls twice
    /// as fast when grounded, and lowers the drift start threshold by up to 0.15.
    /// </summary>
    private float airTimer;

    /// <summary>
    /// Last replay drift flag seen by HandleGhostDrift. It is used for edge detection and is also
    /// reported by IsDrifting.
    /// </summary>
    private bool oldGhostDrifting = false;
    private int offroadTireCount;
    private int liftedTireCount;

    void Start()
    {
        kartPhysics = GetComponent<KartPhysicsController>();
        physicsSettings = GetComponent<KartPhysicsSettings>();
        kartInput = GetComponent<KartInputController>();
        multiplayerCar = GetComponent<MultiplayerCar>();
        damageController = GetComponent<DamageController>();
    }

    /// <summary>
    /// Lazy setup; HandleDrift returns early until this has run, which is why ManualFixedUpdate
    /// calls it first.
    /// </summary>
    private void Init()
    {
        if (!init)
        {
            init = true;
            if (multiplayerCar == null)
            {
                multiplayerCar = GetComponent<MultiplayerCar>();
            }
        }
    }

    public void ManualFixedUpdate(float fixedDeltaTime)
    {
        Init();
        if (multiplayerCar != null)
        {
            // Replay-driven ghosts skip this path entirely; their drift comes from recorded flags.
            if (multiplayerCar.Player != null && multiplayerCar.Player.IsGhost && !multiplayerCar.Player.IsBot)
            {
                return;
            }
            else
            {
                if (!multiplayerCar.Player.IsOtherPlayer)
                {
                    HandleDrift(fixedDeltaTime);
                }
            }
        }
        else
        {
            if (multiplayerCar == null)
            {
                SimpleHandleDrift(fixedDeltaTime);
            }
        }
    }

    public void HandleGhostDrift(bool ghostDrifting)
    {
        // Turns per-step replay flags into events. A rising edge fires start, a held flag fires
        // stay with the current sideways speed, and a falling edge fires a normal end.
        if(!oldGhostDrifting && ghostDrifting)
        {
            OnDriftStart();
        }
        else if(ghostDrifting)
        {
            float driftSpeed = Mathf.Abs(GetComponent<KartPhysicsController>().GetSidewaysSpeed());
            OnDriftStay(driftSpeed);
        }
        else if(oldGhostDrifting && !ghostDrifting)
        {
            OnDriftEnd(true);
        }

        oldGhostDrifting = ghostDrifting;
    }

    public void SimpleHandleDrift(float fixedDeltaTime)
    {
        float speed = kartPhysics.GetSidewaysSpeed();
        float absSpeed = Mathf.Abs(speed);
        int direction = (int)Mathf.Sign(speed);

        if (drifting)
        {
            // A change of drift direction is only accepted after the sideways sign has differed
            // for 0.5 s in a row; any step back in the old direction resets the timer.
            if (direction != driftDirection)
            {
                directionTimer += fixedDeltaTime;
                if (directionTimer >= 0.5f)
                {
                    physicsSettings.steerOffset = 0f;
                    driftDirection = direction;
                }
            }
            else
            {
                directionTimer = 0f;
            }
            if (OnDriftStay != null)
            {
                OnDriftStay(absSpeed);
            }
            physicsSettings.friction = physicsSettings.driftFriction;
            // With absSpeed 0.5, the friction multiplier becomes 1.2 and the acceleration
            // multiplier 1.03 + 0.075 = 1.105.
            physicsSettings.frictionMultiplier = 1f + absSpeed * 0.4f;
            physicsSettings.accelerationDriftMultiplier = 1.03f + absSpeed * 0.15f;
            // Eases the steer offset toward 0.35 opposite the slide direction, at a rate of 3 per
            // second.
            physicsSettings.steerOffset = Mathf.Lerp(physicsSettings.steerOffset, (float)direction * (float)mirroredValue * -0.35f, fixedDeltaTime * 3f);
            // Ranges from 0.25 at standstill to 1 at max speed; half of max speed gives 0.25 +
            // 0.375 = 0.625. It is cut to 30% while the slide is slower than 0.2.
            float sidestepFactor = Mathf.Clamp01(0.25f + kartPhysics.GetVelocityMagnitude() / physicsSettings.GetMaxSpeed() * 0.75f);
            if (absSpeed < 0.2f)
            {
                sidestepFactor *= 0.3f;
            }
            // While steering, sidestep eases toward the slide direction scaled by sidestepFactor;
            // without steering it decays quickly (rate 20) to zero.
            if (Mathf.Abs(physicsSettings.steerInput) > float.Epsilon)
            {
                physicsSettings.sidestepInput = Mathf.Lerp(physicsSettings.sidestepInput, (float)direction * 1f * sidestepFactor, fixedDeltaTime * 3f);
            }
            else
            {
                physicsSettings.sidestepInput = Mathf.Lerp(physicsSettings.sidestepInput, 0f, fixedDeltaTime * 20f);
            }
        }
        else   
        {
            // Outside a drift, every drift modifier is put back to its neutral value on each step.
            physicsSettings.sidestepInput = 0f;
            physicsSettings.steerOffset = 0f;
            physicsSettings.friction = physicsSettings.normalFriction;
            physicsSettings.accelerationDriftMultiplier = 1f;
            physicsSettings.frictionMultiplier = 1f;
        }
    }

    private void UpdateWheels()
    {
        // Recounted every step. Offroad counts grounded wheels on surfaces that cannot start a
        // normal drift, and none are counted while an offroad boost multiplier is positive. Lifted
        // counts wheels off the ground.
        offroadTireCount = 0;
        liftedTireCount = 0;
        for (int i = 0; i < kartPhysics.wheels.Count; i++)
        {
            WheelController wheelController = kartPhysics.wheels[i];
            if (wheelController.IsGrounded)
            {
                if (!(physicsSettings.offroadBoostMultiplier > 0f) && !wheelController.wheelData.GetSurfaceDef().canStartDriftNormal)
                {
                    offroadTireCount++;
                }
            }
            else
            {
                liftedTireCount++;
            }
        }
    }

    public void HandleDrift(float fixedDeltaTime)
    {
        if (!init || kartPhysics == null)
        {
            return;
        }
        UpdateWheels();

        if (kartPhysics.IsGrounded)
        {
            airTimer -= fixedDeltaTime * 2f;
        }
        else
        {
            airTimer += fixedDeltaTime;
        }
        airTimer = Mathf.Clamp01(airTimer);

        float speed = kartPhysics.GetSidewaysSpeed();
        float absSpeed = Mathf.Abs(speed);
        // With no input time, the threshold is 0.32 minus up to 0.15 from airTimer; it moves
        // toward 0.1 as GetInputTime approaches 1. Grounded with input time 0.5 gives Lerp(0.32,
        // 0.1, 0.5) = 0.21.
        float driftThreshold = Mathf.Lerp(0.32f - airTimer * 0.15f, 0.1f, kartInput.GetInputTime());
        int direction = (int)Mathf.Sign(speed);
        // The start check runs before the drifting block, so a drift begun this step gets its
        // effects applied in the same step.
        if (CanStartDrift() && absSpeed > driftThreshold)
        {
            StartDrift(direction);
        }
        if (drifting)
        {
            if (direction != driftDirection)
            {
                directionTimer += fixedDeltaTime;
                if (directionTimer >= 0.5f)
                {
                    physicsSettings.steerOffset = 0f;
                    driftDirection = direction;
                }
            }
            else
            {
                directionTimer = 0f;
            }
            if (OnDriftStay != null)
            {
                OnDriftStay(absSpeed);
            }

            // With no steering input, the drift ends when the slide is under 0.3 against the drift
            // direction, or under 0.125 in either direction.
            if (kartInput.GetNoInputTime() > 0f)
            {
                if (direction != driftDirection && absSpeed < 0.3f)
                {
                    EndDrift();
                }
                else if (absSpeed < 0.125f)
                {
                    EndDrift();
                }
            }
            // Once steering input has lasted over 0.2 and has changed, the drift ends whenever
            // sideways speed is under 0.3, whatever its direction.
            if(kartInput.GetInputTime() > 0.2f && kartInput.InputHasChanged())
            {
                if (direction != driftDirection && absSpeed < 0.3f)
                {
                    EndDrift();
                }
                else if (absSpeed < 0.3f)
                {
                    EndDrift();
                }
            }

            // The condition must hold for forceEndDriftTime. Taking damage presets the timer to
            // that value inside ForceEndDrift, so a hit ends the drift on the same step.
            if (ForceEndDrift())
            {
                forceEndDriftTimer += fixedDeltaTime;
                if(forceEndDriftTimer >= forceEndDriftTime)
                {
                    EndDrift(false);
                }
            }
            else
            {
                forceEndDriftTimer = 0f;
            }

            physicsSettings.friction = physicsSettings.driftFriction;
            physicsSettings.frictionMultiplier = 1f + absSpeed * 0.4f;
            physicsSettings.accelerationDriftMultiplier = 1.03f + absSpeed * 0.15f;
            physicsSettings.steerOffset = Mathf.Lerp(physicsSettings.steerOffset, (float)direction * (float)mirroredValue * -0.35f, fixedDeltaTime * 3f);
            float sidestepFactor = Mathf.Clamp01(0.25f + kartPhysics.GetVelocity().magnitude / physicsSettings.GetMaxSpeed() * 0.75f);
            if (absSpeed < 0.2f)
            {
                sidestepFactor *= 0.3f;
            }
            if (Mathf.Abs(physicsSettings.steerInput) > float.Epsilon)
            {
                physicsSettings.sidestepInput = Mathf.Lerp(physicsSettings.sidestepInput, (float)direction * 1f * sidestepFactor, fixedDeltaTime * 3f);
            }
            else
            {
                physicsSettings.sidestepInput = Mathf.Lerp(physicsSettings.sidestepInput, 0f, fixedDeltaTime * 20f);
            }
        }
        else
        {
            physicsSettings.sidestepInput = 0f;
            physicsSettings.steerOffset = 0f;
            physicsSettings.friction = physicsSettings.normalFriction;
            physicsSettings.accelerationDriftMultiplier = 1f;
            physicsSettings.frictionMultiplier = 1f;
        }
    }

    public bool CanStartDrift()
    {
        if (drifting)
        {
            return false;
        }

        if (!kartPhysics.IsGrounded)
        {
            return false;
        }

        // Requires the kart to be grounded, moving at least 30% of max speed (80% while
        // colliding), and to have no grounded wheel on a non-drift surface.
        float speedFactor = 0.3f;
        if(kartPhysics.IsColliding())
        {
            speedFactor = 0.8f; 
        }
        if (kartPhysics.GetVelocityMagnitude() < physicsSettings.GetMaxSpeed() * speedFactor)
        {
            return false;
        }

        if (offroadTireCount > 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Also sets the timer when damaged. Returns true on damage, on speed below 50% of max (80%
    /// while colliding), on moving backward relative to facing, or when two or more wheels are
    /// offroad or lifted.
    /// </summary>
    public bool ForceEndDrift()
    {
        if(damageController.IsTakingDamage())
        {
            forceEndDriftTimer = forceEndDriftTime;
            return true;
        }

        float speedFactor = 0.5f;
        if (kartPhysics.IsColliding())
        {
            speedFactor = 0.8f;
        }
        if (kartPhysics.GetVelocityMagnitude() < physicsSettings.GetMaxSpeed() * speedFactor)
        {
            return true;
        }


        // A negative dot product means the velocity points behind the kart's forward axis.
        if (Vector3.Dot(kartPhysics.GetVelocity(), kartPhysics.transformForward) < 0f)
        {
            return true;
        }

        if (offroadTireCount + liftedTireCount >= 2)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ends the drift as a normal end, then removes 6% of the velocity component along the kart's
    /// right axis.
    /// </summary>
    public void ManualEndDrift()
    {
        EndDrift();
        if ((bool)kartPhysics)
        {
            Vector3 velocity = kartPhysics.GetVelocity();
            Vector3 sidewaysVelocity = Vector3.Project(velocity, kartPhysics.transformRight);
            velocity -= sidewaysVelocity * 0.06f;
            kartPhysics.SetVelocity(velocity);
        }
    }

    void StartDrift(int direction)
    {
        driftDirection = direction;
        drifting = true;
        
        if (OnDriftStart != null)
        {
            OnDriftStart();
        }
    }

    void EndDrift(bool normalEnd = true)
    {
        drifting = false;

        if (OnDriftEnd != null)
        {
            OnDriftEnd(normalEnd);
        }
    }

    /// <summary>
    /// Only karts whose player is not this client's take the flag from outside; the local kart
    /// keeps its own computed state.
    /// </summary>
    public void SetDrift(bool drift)
    {
        if (!GetComponent<MultiplayerCar>().Player.IsMe)
        {
            drifting = drift; 
        }
    }

    public bool IsDrifting()
    {
        // Also true while a replayed ghost is drifting.
        return drifting || oldGhostDrifting;
    }

    public void ForceStartDrift(int direction)
    {
        StartDrift(direction);
    }

    public int CurrentDriftDirection()
    {
        return driftDirection;
    }
}
