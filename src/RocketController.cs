/*
 * Drives a homing projectile in two phases. In SEARCH it flies along the track spline, steering
 * toward a point projected just ahead on the main track or the owner's shortcut, while the owning
 * client periodically looks for a kart in a forward window. In LOCK it chases one kart so it
 * arrives no earlier than minExplodeTime after locking, then damages it. The owner broadcasts each
 * lock over TCP with a server-time deadline and other clients apply it through SetTargetRemote;
 * each fixed step ends by passing the old and new pose to InterpolateData.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

public class RocketController : BaseSpawnable
{
    public float speed = 100;
    public float acceleration = 100;
    public float rotateSpeed = 100;
    public float yOffset = 1.0f;

    [Space]
    public float lifeTime = 12;
    public float searchTime = 0.5f;
    public float retargetTime = 1.0f;

    
    [Space] 
    public float minLockOnTime = 0.3f;
    public float minExplodeTime = 1.0f;

    [Space]
    public float maxTargetRadius = 20;
    public float minTargetRadius = 10;
    public float hitRadius = 2;

    [Space]
    public Transform model;

    /// <summary>
    /// Seconds added to the server time to form the hit deadline sent with a lock, and the upper
    /// bound for splineTimer.
    /// </summary>
    private float lockTime = 2;
    private float lifeTimer = 0;
    
    private Vector3 velocity = Vector3.zero;
    private float searchTimer = 0;

    /// <summary>
    /// Length in world units of the look-ahead window along the spline, turned into a percent by
    /// dividing by the spline length.
    /// </summary>
    private float maxDistance = 20.0f;
    
    // Follow initialization
    [HideInInspector] public SplineSampler splineSampler;
    [HideInInspector] public ShortcutDef shortcut;
    private bool onShortcut = false;
    private bool initFollow = false;
    private float splineLength;
    
    private float minLockOnTimer = 0.0f;
    
    // Search
    private Vector3 lockOffset = Vector3.zero;
    private float trackPercent = 0.0f;
    /// <summary>
    /// Half-width, as a spline percent, of the track window SearchForTarget accepts around a
    /// candidate kart.
    /// </summary>
    private float maxPercent;
    private float splineTimer = 0.0f;

    private Vector3 aimPositionSpline = Vector3.zero;

    /// <summary>
    /// Static, so shared by every rocket in the process: it counts rockets whose target is the
    /// local player, and the lock warning stays up while it is above zero.
    /// </summary>
    private static int missilesOnPlayer = 0; // Number of missiles tracking given player

    private Player targetPlayer;
    private Transform target;
    private KartPhysicsController targetPhysics;
    private float targetTime = 1.5f;

    enum RocketState {
        SEARCH, 
        LOCK
    }

    private RocketState state = RocketState.SEARCH;
    
    private QuadraticSpline spline;

    // Lock
    private float explodeTimer = 0;
    private float lockDist = -1.0f;
    private float waitDist = -1.0f;

    private float lockedOnSpeed = 0.0f;

    private bool waiting = false;
    private bool lerpFinished = false;
    
    private Vector3 oldPosition;
    private Quaternion oldRotation;

    private float accelerationTimer = 0.0f;

    public override bool SendsUdpData() {
        return true;
    }

    void Start() {
        oldPosition = transform.position;
        oldRotation = transform.rotation;
    }

    public override void OnSpawn() {
        if (IsOwner()) {
            Debug.Log("use rocket weapon");

            GameObject kart = player.Kart;
            
            // Spawn position initial offset
            Vector3 dir = (kart.GetComponent<KartPhysicsController>().GetVelocity()
                           + kart.transform.forward * 55f + kart.transform.up * 17 + kart.transform.right * 8).normalized;
            // The launch direction mixes the kart's velocity with a strong forward, some upward
            // and a little rightward component, so the rocket leaves 1.5 units above the kart
            // pitched up and to the right of its heading.
            transform.position = kart.transform.position + kart.transform.up * 1.5f;
            transform.rotation = Quaternion.LookRotation(dir, kart.transform.up);
        }
        if (player.IsMe) {
            SoundManager.Instance.PlaySound2D("ITEM_ROCKET");
        }
        base.OnSpawn();
        
        // Every rocket hooks the same RPC name, so SetTargetRemote filters by itemId; OnDestroy
        // removes the hook.
        GameHelper.Instance.rpcHelper.Hook(SetTargetRemote, "SetTarget");
    }

    /// <summary>
    /// This and UpdateLocally report true only while locked, so the chase is flagged for local
    /// simulation on each client while the search flight is not.
    /// </summary>
    public override bool IgnoreData() {
        return state == RocketState.LOCK;
    }

    public override bool UpdateLocally() {
        return state == RocketState.LOCK;
    }

    void OnDestroy() {
        if (GameHelper.Instance != null) {
            if (targetPlayer != null && targetPlayer.IsMe) {
                missilesOnPlayer--;
                if (missilesOnPlayer <= 0) {
                    UIController.Instance.targetLockController.HideTargetLock();
                }
            }
            GameHelper.Instance.rpcHelper.UnHook(SetTargetRemote, "SetTarget");
            Debug.Log("rocket destroyed");
        }
    }

    private void FollowTrackSpline() {
        float windowEndPercent;
        
        
        MySplineResult lockPoint;
        if (onShortcut) {
            // The window spans maxDistance ahead of trackPercent; e.g. 20 units on a 400-unit
            // shortcut is 0.05.
            windowEndPercent = trackPercent + maxDistance / shortcut.sampler.SplineLength;
            // Once the window passes the shortcut's end, the rocket returns to the main spline at
            // the shortcut's end percent and projects over the whole main spline to find where it
            // rejoins.
            if (windowEndPercent > 1.0f) {
                onShortcut = false;
                trackPercent = shortcut.endPercent;
                lockPoint = splineSampler.Project(transform.position + transform.forward * 15.0f, 0.0f, 1.0f
                    , true);
            }
            else {
                lockPoint = shortcut.sampler.Project(transform.position + transform.forward * 15.0f, trackPercent,
                    Mathf.Clamp01(windowEndPercent), true);
            }
        }
        else {
            windowEndPercent = trackPercent + maxDistance / splineLength;
            // Past the end of the lap the window restarts at 0, so near the finish line the
            // projection continues from the start of the spline.
            if (windowEndPercent > 1.0f) {

                trackPercent = 0.0f;
                windowEndPercent = trackPercent + maxDistance / splineLength;
            }
            lockPoint = splineSampler.Project(transform.position + transform.forward * 15.0f, trackPercent,
                Mathf.Clamp01(windowEndPercent), true);
        }

        // trackPercent only moves forward, so the rocket never aims back down the track.
        if (lockPoint.GetPercent() > trackPercent) {
            trackPercent = lockPoint.GetPercent();
            
            aimPositionSpline = lockPoint.GetPosition() + lockPoint.GetDirection() * 15.0f + Vector3.up * yOffset;
        }
        
        // Searching starts only after minLockOnTime since launch and then at most once per
        // searchTime, which SearchForTarget resets.
        if (minLockOnTimer >= minLockOnTime && searchTimer >= searchTime) {
            SearchForTarget();
        }
        
        // Homing
        Vector3 toTarget = (aimPositionSpline - transform.position);
        // Lateral offset of the aim point times 30, so a point 2 units to the right gives a pull
        // of 60 before scaling.
        float sidewaysPull = Vector3.Dot(transform.right, toTarget) * 30.0f;
        // Always pushes upward: 14 times the height difference when the aim is above, 6 times when
        // it is below; 3 units above gives 42.
        float verticalPull = Mathf.Abs(toTarget.y) * (10 + Mathf.Sign(toTarget.y) * 4);
        toTarget.Normalize();

        accelerationTimer += Time.fixedDeltaTime;
        // Steering strength starts at 25% and grows linearly to full 1.875 s after InitFollow.
        float accelerationScaling = Mathf.Clamp01(0.25f + accelerationTimer / 2.5f);
        velocity += toTarget * acceleration * accelerationScaling * Time.fixedDeltaTime 
                    + Vector3.up * verticalPull  * Time.fixedDeltaTime
                    + transform.right * sidewaysPull * accelerationScaling * Time.fixedDeltaTime;
        searchTimer += Time.fixedDeltaTime;
        minLockOnTimer += Time.fixedDeltaTime;
        transform.position += velocity*Time.fixedDeltaTime;
        transform.rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);

        // Per-step damping acts as drag and limits the speed the steering forces can build;
        // vertical speed decays faster than horizontal.
        velocity.x *= 0.93f;
        velocity.y *= 0.9f;
        velocity.z *= 0.93f;
    }

    public override void UpdateFixedLogic() {
        // InitFollow returns without setting initFollow until the scene's default spline sampler
        // exists, so it is retried each step.
        if (!initFollow) {
            InitFollow();
        }
        Vector3 targetPosition = Vector3.zero;

        model.localRotation *= Quaternion.Euler(new Vector3(0.0f, 0.0f, rotateSpeed * Time.fixedDeltaTime));

        if (state == RocketState.SEARCH) {
            // Only the owner runs out the lifetime: it sends a blast with no victims at the
            // rocket's position and clears the item.
            if (IsOwner()) {
                lifeTimer += Time.deltaTime;
                if (lifeTimer >= lifeTime) {
                    WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, new List<uint>(), transform.position, false, true);
                    WeaponManager.Instance.ClearItem(player.ID, itemId, gameObject);
                    Debug.Log("rocket hit no one");
                }
            }
            FollowTrackSpline();
        }
        else if (state == RocketState.LOCK) {
            // A lost target is searched for again at most once per retargetTime; if none is found
            // SearchForTarget returns the rocket to SEARCH.
            searchTimer += Time.fixedDeltaTime;
            if (target == null && searchTimer >= retargetTime) {
                SearchForTarget();
            }
            
            if (target != null && spline != null) {
                explodeTimer += Time.fixedDeltaTime;
                
                targetPosition = target.position + new Vector3(0,0.75f,0);

                Vector3 toTarget = targetPosition - transform.position;
                float distance = toTarget.magnitude;
                Vector3 targetVelocity = targetPhysics.GetVelocity();
                float targetSpeed = targetVelocity.magnitude;

                // "wait" state, keep rocket close to target when finished with lock
                if (distance < 2.0f && minExplodeTime - explodeTimer > 0.3f) {
                    waiting = true;
                    waitDist = distance;
                }

                if (waiting && explodeTimer < minExplodeTime) {
                    transform.position = targetPosition - toTarget.normalized * waitDist;
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toTarget),
                        Time.fixedDeltaTime * 5);
                }

                // Chase
                else {
                    // Speed closes the gap by the deadline plus 0.1 s while matching the target's
                    // speed; 15 units away with explodeTimer 0.2 and minExplodeTime 1 gives
                    // timeLeft 0.9 and 16.7 plus the target's speed. The 0.1 floor keeps the
                    // division finite past the deadline.
                    float timeLeft = Mathf.Max(0.1f, minExplodeTime - explodeTimer + 0.1f);
                    float chaseSpeed = (distance / timeLeft) + targetSpeed;

                    Vector3 toLockedPos = (targetPosition - transform.position).normalized * chaseSpeed;

                    // Turning rate is 27 per second at the lock distance, falls toward 7 near the
                    // target, and ramps in over the first 0.5 s of the lock.
                    float turnSpeed = (distance / lockDist * 20 + 7) * Mathf.Clamp01(explodeTimer / 0.5f);
                    // Once the steered direction is within 10 degrees of the target line,
                    // lerpFinished latches and the rocket points straight at the target from then
                    // on.
                    Vector3 lockedDir = lerpFinished ? toLockedPos.normalized : Vector3.Slerp(velocity, toLockedPos, Time.fixedDeltaTime * turnSpeed).normalized;

                    float smoothedSpeed = Mathf.Lerp(velocity.magnitude, chaseSpeed, Time.fixedDeltaTime * 10 * Mathf.Clamp01(explodeTimer/ 0.5f));
                    // Coming out of a wait, velocity is set straight to the chase vector with no
                    // smoothing.
                    if (waiting) {
                        velocity = toLockedPos;
                    }
                    else {
                        velocity = lockedDir * smoothedSpeed;
                    }

                    if (Vector3.Angle(lockedDir, toLockedPos) < 10) {
                        lerpFinished = true;
                    }
                    
                    transform.position += velocity * Time.fixedDeltaTime;
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(velocity), Time.fixedDeltaTime * 5);

                    Debug.DrawLine(transform.position, targetPosition, Color.cyan);
                }
                
                Debug.DrawLine(transform.position, targetPosition, Color.red);
            }

            // Hit target
            if (target != null) {
                targetPosition = target.position + new Vector3(0,0.75f,0);

                // A hit needs both proximity and the minimum lock time, so a rocket that reaches
                // the kart early waits instead of exploding.
                if (Vector3.Distance(transform.position, targetPosition) < hitRadius && explodeTimer >= minExplodeTime)
                {
                    WeaponManager.Instance.ClearItem(player.ID, itemId, gameObject);
                    target.GetComponent<DamageController>().ReceiveDamageThisClient(player.ID, "ROCKET");
                }

                if (explodeTimer - 0.2f > minExplodeTime) {
                    Debug.LogError("Rocket kusee");
                }
            }
        }

        UpdateInterpolation();
    }

    public void SearchForTarget() {
        if (!IsOwner()) {
            return;
        }
        
        searchTimer = 0;
        float closestDist = float.MaxValue;
        Player closestTarget = null;
        foreach (Player client in GameHelper.Instance.GetRoom().Clients) {
            if (client.IsGhost || client == player) continue;
            GameObject kart = client.Kart;
            Vector3 toClient = kart.transform.position - transform.position;
            // Check player angle
            if (Vector3.Dot(toClient, transform.forward) < 0)
                continue;
            
            // Check player spline
            float clientPercent = kart.GetComponent<LapCheck>().GetSplineData().GetPercent();
            // Builds a window of plus or minus maxPercent around the candidate's lap percent,
            // wrapping at 0 and 1: clientPercent 0.98 and maxPercent 0.05 give max 0.03 and min
            // 0.93, so the rocket must be at or above 0.93 or at or below 0.03.
            float clientMaxVal = clientPercent + maxPercent;
            if (clientMaxVal > 1.0f)
                clientMaxVal--;
            float clientMinVal = clientPercent - maxPercent;
            if (clientMinVal < 0)
                clientMinVal++;
            
            if (!(clientMaxVal > clientMinVal)) {
                // range wraps around the lap start
                if (trackPercent > clientMaxVal && trackPercent < clientMinVal) {
                    continue;
                }
            }
            else {
                if (trackPercent > clientMaxVal || trackPercent < clientMinVal) {
                    continue;
                }
            }
            
            // Accepts only candidates between minTargetRadius and maxTargetRadius away, compared
            // squared, keeping the nearest.
            float sqDist = toClient.sqrMagnitude;
            if (sqDist < closestDist && sqDist < maxTargetRadius * maxTargetRadius
                                     && sqDist > minTargetRadius * minTargetRadius) {
                closestDist = sqDist;
                closestTarget = client;
            }
        }

        // The deadline is a shared server time lockTime seconds ahead, so remote clients can
        // derive the same remaining time.
        if (closestTarget != null) {
            SetTarget(closestTarget, GameHelper.Instance.ServerTimeTcp + lockTime);
        }
        else {
            state = RocketState.SEARCH;
        }
    }
    
    private void SetTarget(Player newTarget, double hitTime, bool sendRPC = true) {
        Debug.Log("Change rocket " + itemId + " target to player " + newTarget.ID);
        state = RocketState.LOCK;
        targetPlayer = newTarget;
        target = newTarget.Kart.transform;
        targetPhysics = newTarget.Kart.GetComponent<KartPhysicsController>();
        lockOffset = transform.position - target.position;
        lockDist = lockOffset.magnitude;
        lockedOnSpeed = Mathf.Max(lockDist / minExplodeTime, 0.0f);
        
        // The lock warning is shown for the local player, else hidden once no rocket aims at it.
        if (newTarget.IsMe) {
            missilesOnPlayer++;
            UIController.Instance.targetLockController.ShowTargetLock();
        } else if (missilesOnPlayer <= 0) {
            UIController.Instance.targetLockController.HideTargetLock();
        }

        Vector3 forwardVelocity = Vector3.Project(velocity, transform.forward);
        // A quadratic curve from the rocket, through one second of its forward velocity ahead, to
        // the target's position at lock time.
        spline = new QuadraticSpline(transform.position,
           transform.position + forwardVelocity, 
            target.position);
        // Time left until the deadline, clamped to 0..lockTime; a client receiving the RPC 0.15 s
        // after it was sent with a 2 s deadline gets 1.85.
        splineTimer = Mathf.Clamp((float)(hitTime - GameHelper.Instance.ServerTimeTcp), 0.0f, lockTime);

        // Remote applications pass false, so a received lock is not sent on again.
        if (sendRPC) {
            GameHelper.Instance.Send(RPCHelper.CreateRPC("SetTarget", itemId, newTarget.ID, hitTime), ProtocolType.Tcp);
        }
    }

    public void SetTargetRemote(params object[] input) {
        // Arguments arrive in the order sent: item ID, player ID, hit time; these unboxing casts
        // throw if the boxed types are not exactly long, uint and double.
        long itemIdRemote = (long)input[0];
        Debug.Log("Rocket SetTargetRemote " + itemIdRemote);
        if (itemIdRemote == itemId) {
            uint newPlayerID = (uint)input[1];
            
            Player newTarget = GameHelper.Instance.GetRoom().GetPlayer(newPlayerID, true);
            if (newTarget == null) {
                Debug.LogError("Cannot change item " + itemIdRemote + " to player " + newPlayerID + " because player not found!");
                return;
            }
            
            double hitTime = (double)input[2];
            SetTarget(newTarget, hitTime, false);
        }
    }

    public void UpdateInterpolation() {
        // Passes the pose from the previous fixed step and the current one to InterpolateData,
        // then stores the current pose as the next step's start; an InterpolateData component is
        // required.
        InterpolateData interpData = GetComponent<InterpolateData>();
        interpData.interpolateRotationFrom = oldRotation;
        interpData.interpolateRotationTo = transform.rotation;
        interpData.interpolatePositionFrom = oldPosition;
        interpData.interpolatePositionTo = transform.position;
        oldPosition = transform.position;
        oldRotation = transform.rotation;
    }

    public void InitFollow() {
        if (SceneReferences.Instance == null || SceneReferences.Instance.defaultSplineSampler == null) {
            return;
        }
        
        accelerationTimer = 0.0f;
        
        splineSampler = SceneReferences.Instance.defaultSplineSampler;
        initFollow = true;
        splineLength = splineSampler.SplineLength;
        // On a 1000-unit track, 50 units is a window half-width of 0.05.
        maxPercent = 50.0f / splineLength;

        MySplineResult lockPoint;
        LapCheck lapCheck = player.Kart.GetComponent<LapCheck>();
        // Starts on the owner kart's shortcut spline if the kart is on one, so the rocket first
        // follows the route it was fired from.
        if (lapCheck.OnShortcut) {
            onShortcut = true;
            shortcut = lapCheck.CurrentShortcut;
            lockPoint = shortcut.sampler.Project(transform.position + transform.forward * 20.0f, 0,
                1.0f, true);
        }
        else {
            lockPoint = splineSampler.Project(transform.position + transform.forward * 20.0f, 0,
                1.0f, true);
        }
        trackPercent = lockPoint.GetPercent();
        aimPositionSpline = lockPoint.GetPosition() + lockPoint.GetDirection() * 20.0f + Vector3.up * yOffset;
        // Launches at 80% of speed along the spawn heading; the default 100 gives 80 units per
        // second.
        velocity = transform.forward * speed * 0.8f;
    }
}
