/*
 * Flies a homing rocket in two states. While searching it follows the track spline, or the
 * shooter's shortcut spline, by steering toward a point projected ahead of it onto a narrow window
 * of that spline, and the owner periodically looks for a target. SetTarget switches to LOCK and
 * sends an RPC with a hit time on the server clock, which SetTargetRemote applies to the instance
 * with the same itemId. Homing in LOCK has no owner check, only the client where the target is
 * local decides a hit, and every fixed step ends by feeding InterpolateData.
 */
using System.Collections.Generic;
using UnityEngine;

public class BigRocketController : BaseSpawnable
{
    /// <summary>
    /// Used only for the launch velocity, which InitFollow sets to 80% of this along the rocket's
    /// forward axis.
    /// </summary>
    public float speed = 100f;
    public float acceleration = 100f;
    public float rotateSpeed = 100f;
    public float yOffset = 1f;
    /// <summary>
    /// lifeTime is counted only by the owner and only in SEARCH; on expiry the owner sends a damage
    /// message naming no player and clears the item.
    /// </summary>
    [Space]
    public float lifeTime = 12f;
    /// <summary>
    /// Interval between searches; SearchForTarget resets searchTimer, so with 0.5 the owner
    /// searches twice a second.
    /// </summary>
    public float searchTime = 0.5f;
    public float retargetTime = 1f;
    /// <summary>
    /// minLockOnTime delays the first search, since minLockOnTimer is never reset. minExplodeTime
    /// is the earliest moment after a lock that the rocket may explode, and the homing speed aims
    /// to arrive just after it.
    /// </summary>
    [Space]
    public float minLockOnTime = 0.3f;
    public float minExplodeTime = 1f;
    /// <summary>
    /// Targets must lie between minTargetRadius and maxTargetRadius from the rocket, compared as
    /// squared distances.
    /// </summary>
    [Space]
    public float maxTargetRadius = 20f;
    public float minTargetRadius = 10f;
    public float hitRadius = 2f;
    [Space]
    public Transform model;
    private float lifeTimer = 0f;
    /// <summary>
    /// Time budget for a lock: the hit time is set this far past server time, and SetTarget clamps
    /// the remaining time to it.
    /// </summary>
    private float lockTime = 2f;
    private RocketState state = RocketState.SEARCH;
    private Vector3 velocity = Vector3.zero;
    /// <summary>
    /// Spline search window in world units; FollowTrackSpline turns it into a percent step.
    /// </summary>
    private float maxDistance = 20f;
    private float searchTimer = 0f;
    private float minLockOnTimer = 0f;
    private Vector3 lockOffset = Vector3.zero;
    private Vector3 aimPositionSpline = Vector3.zero;
    private float targetTime = 1.5f;
    [HideInInspector]
    public SplineSampler splineSampler;
    private bool onShortcut;
    [HideInInspector]
    public ShortcutDef shortcut;
    private float splineTimer = 0f;
    /// <summary>
    /// lockDist is the distance at lock time and scales the turn rate; waitDist is the gap held
    /// while parked near the target.
    /// </summary>
    private float lockDist = -1f;
    private float waitDist = -1f;
    /// <summary>
    /// Shared by all rockets on this client: counts rockets locked onto the local player so the
    /// lock warning stays up until the last one goes.
    /// </summary>
    private static int missilesOnPlayer = 0;
    private Player targetPlayer;
    private Transform target;
    private KartPhysicsController targetPhysics;
    private QuadraticSpline spline;
    private bool initFollow = false;
    private float splineLength;
    /// <summary>
    /// Progress along the followed spline, 0 to 1; it only moves forward except when it wraps past
    /// 1 or leaves a shortcut.
    /// </summary>
    private float previousValue;
    private float maxPercent;
    private float explodeTimer;
    private float lockedOnSpeed;
    private bool waiting;
    /// <summary>
    /// Latches once the smoothed heading is within 10 degrees of the direct one; from then the
    /// rocket points straight at the target.
    /// </summary>
    private bool lerpFinished;
    private Vector3 oldPosition;
    private Quaternion oldRotation;
    private float accelerationTimer;

    private enum RocketState
    {
        SEARCH, LOCK
    }

    public override bool SendsUdpData()
    {
        return true;
    }

    void Start()
    {
        oldPosition = transform.position;
        oldRotation = transform.rotation;
    }

    public override void OnSpawn()
    {
        // Only the owner places and aims the rocket, 1.5 units above the kart, along the kart's
        // velocity blended with fixed offsets.
        if (IsOwner())
        {
            Debug.Log("use rocket weapon");
            GameObject initKart = player.Kart;
            // A kart at rest gives (8, 17, 55) in kart space, about 17 degrees up and 8 degrees
            // right.
            Vector3 launchDirection = initKart.GetComponent<KartPhysicsController>().GetVelocity() +
                initKart.transform.forward * 55f + initKart.transform.up * 17f + initKart.transform.right * 8f;
            launchDirection = launchDirection.normalized;

            transform.position = initKart.transform.position + initKart.transform.up * 1.5f;
            transform.rotation = Quaternion.LookRotation(launchDirection, initKart.transform.up);
        }

        if (player.IsMe)
        {
            SoundManager.Instance.PlaySound2D("ITEM_ROCKET");
        }

        base.OnSpawn();

        GameHelper.Instance.rpcHelper.Hook(SetTargetRemote, "SetTarget");
    }

    /// <summary>
    /// Both IgnoreData and UpdateLocally return true only while locked.
    /// </summary>
    public override bool IgnoreData()
    {
        return state == RocketState.LOCK;
    }

    public override bool UpdateLocally()
    {
        return state == RocketState.LOCK;
    }

    private void OnDestroy()
    {
        if (GameHelper.Instance != null)
        {
            // Undoes the count from SetTarget; the warning hides only when no rocket on the local
            // player remains.
            if (targetPlayer != null && targetPlayer.IsMe)
            {
                missilesOnPlayer--;
                if (missilesOnPlayer <= 0)
                {
                    UIController.Instance.targetLockController.HideTargetLock();
                }
            }

            GameHelper.Instance.rpcHelper.UnHook(SetTargetRemote, "SetTarget");

            Debug.Log("rocket destroyed");
        }
    }

    private void FollowTrackSpline()
    {
        float nextValue;
        MySplineResult res;
        if (onShortcut)
        {
            // Window end is 20 world units past previousValue; for a 400-unit shortcut that is
            // +0.05.
            nextValue = previousValue + maxDistance / shortcut.sampler.SplineLength;
            // Past the shortcut's end, progress resumes on the main spline at shortcut.endPercent,
            // projected over the whole spline.
            if (nextValue > 1)
            {
                onShortcut = false;
                previousValue = shortcut.endPercent;
                res = splineSampler.Project(
                transform.position + transform.forward * 15f, 0f, 1f, true);
            }
            else
            {
                res = shortcut.sampler.Project(
                transform.position + transform.forward * 15f, previousValue, Mathf.Clamp01(nextValue), true);
            }
        }
        else
        {
            nextValue = previousValue + maxDistance / splineLength;
            // Lap wrap: on a 1000-unit track, previousValue 0.99 gives 1.01, so the window
            // restarts at 0 to 0.02.
            if (nextValue > 1)
            {
                previousValue = 0;
                nextValue = previousValue + maxDistance / splineLength;
            }
            res = splineSampler.Project(
                transform.position + transform.forward * 15f, previousValue, Mathf.Clamp01(nextValue), true);
        }
        // A projection behind the current progress is ignored and the old aim point is kept.
        if (res.GetPercent() > previousValue)
        {
            previousValue = res.GetPercent();
            aimPositionSpline = res.GetPosition() + res.GetDirection() * 15f + Vector3.up * yOffset;
        }

        // Searches start after minLockOnTime of following and repeat at most once per searchTime.
        if (minLockOnTimer >= minLockOnTime && searchTimer >= searchTime)
        {
            SearchForTarget();
        }

        Vector3 direction = aimPositionSpline - transform.position;
        //for rotating
        float sideDiff = Vector3.Dot(transform.right, direction) * 30f;
        // yDiff is never negative; its gain is 14 when the aim is above the rocket and 6 when
        // below.
        float yDiff = Mathf.Abs(direction.y) * (10f + Mathf.Sign(direction.y) * 4f);

        direction.Normalize();

        accelerationTimer += Time.fixedDeltaTime;
        // Start-up ramp: 0.25 at launch, 0.45 after 0.5 s, 1 from 1.875 s on; it scales the aim
        // pull and the sideways term.
        float accT = Mathf.Clamp01(0.25f + accelerationTimer / 2.5f);

        velocity += direction * acceleration * accT * Time.fixedDeltaTime;
        velocity += (Vector3.up) * yDiff * Time.fixedDeltaTime;
        velocity += transform.right * sideDiff * accT * Time.fixedDeltaTime;
        searchTimer += Time.fixedDeltaTime;
        minLockOnTimer += Time.fixedDeltaTime;

        transform.position += velocity * Time.fixedDeltaTime;
        transform.rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);

        // Drag bounds the speed: with only the aim pull at 100 and a 0.02 s step, horizontal speed
        // settles near 1.86 / 0.07, about 26.6.
        velocity.x *= 0.93f;
        velocity.y *= 0.9f;
        velocity.z *= 0.93f;
    }

    public override void UpdateFixedLogic()
    {
        if (!initFollow)
            InitFollow();

        Vector3 aimTargetPos = Vector3.zero;

        //rotate the model
        model.localRotation *= Quaternion.Euler(new Vector3(0, 0, rotateSpeed * Time.fixedDeltaTime));

        if (state == RocketState.SEARCH)
        {
            if (IsOwner())
            {
                lifeTimer += Time.deltaTime;
                if (lifeTimer >= lifeTime) //nothing hit, explode by itself
                {
                    WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, new List<uint>(),
                        transform.position, false, true);

                    WeaponManager.Instance.ClearItem(player.ID, itemId, gameObject);
                    Debug.Log("rocket hit no one");
                }
            }

            FollowTrackSpline();
        }
        else if (state == RocketState.LOCK)
        {
            searchTimer += Time.fixedDeltaTime;
            if (target == null && searchTimer >= retargetTime)
            {
                SearchForTarget();
            }

            if (target != null && spline != null)
            {
                explodeTimer += Time.fixedDeltaTime;
                aimTargetPos = target.position + new Vector3(0f, 0.75f, 0f);
                Vector3 targetDirection = aimTargetPos - transform.position;

                float targetDist = targetDirection.magnitude;
                Vector3 targetVelocity = targetPhysics.GetVelocity();
                float targetSpeed = targetVelocity.magnitude;

                // Within 2 units with more than 0.3 s left before minExplodeTime, the rocket parks
                // instead of arriving early; waiting is never cleared.
                if (targetDist < 2f && minExplodeTime - explodeTimer > 0.3f)
                {
                    waiting = true;
                    waitDist = targetDist;
                }

                // Parked: hold waitDist from the aim point along the line of sight, riding along
                // with the kart until explodeTimer reaches minExplodeTime.
                if (waiting && explodeTimer < minExplodeTime)
                {
                    //set position directly
                    transform.position = aimTargetPos - targetDirection.normalized * waitDist;
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(targetDirection), Time.fixedDeltaTime * 5f);
                }
                else
                {
                    // Speed to close the gap by 0.1 s after minExplodeTime, plus the target's
                    // speed. Example: 15 units away, explodeTimer 0.2 and minExplodeTime 1 give
                    // timeLeft 0.9 and 16.7, or 46.7 with a target moving at 30.
                    float timeLeft = Mathf.Max(0.1f, minExplodeTime - explodeTimer + 0.1f);
                    float newSpeed = targetDist / timeLeft;

                    newSpeed += targetSpeed;
                    float catchUpTime = targetDist / newSpeed;

                    Vector3 followPos = aimTargetPos;

                    Vector3 newDirection = (followPos - transform.position).normalized * newSpeed;

                    // Turn rate grows with distance relative to lockDist and ramps in over 0.5 s:
                    // 27 at lock distance, half that at explodeTimer 0.25.
                    float mix = targetDist / lockDist * 20f + 7f;
                    mix = mix * Mathf.Clamp01(explodeTimer / 0.5f);

                    Vector3 finalDirection = lerpFinished
                        ? newDirection.normalized
                        : Vector3.Slerp(velocity, newDirection, Time.fixedDeltaTime * mix).normalized;

                    // Speed eases toward newSpeed behind the same 0.5 s ramp.
                    float finalSpeed = Mathf.Lerp(velocity.magnitude, newSpeed, Time.fixedDeltaTime * 10f * Mathf.Clamp01(explodeTimer / 0.5f));

                    // A rocket leaving the parked state takes the direct velocity unsmoothed.
                    if (waiting)
                    {
                        velocity = newDirection;
                    }
                    else
                    {
                        velocity = finalDirection * finalSpeed;
                    }

                    //check because last update before explosion goes to player otherwise
                    if (Vector3.Angle(finalDirection, newDirection) < 10f)
                    {
                        lerpFinished = true;
                    }

                    transform.position += velocity * Time.fixedDeltaTime;
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(velocity), Time.fixedDeltaTime * 5f);

                    Debug.DrawLine(transform.position, followPos, Color.cyan);
                }

                Debug.DrawLine(transform.position, aimTargetPos, Color.red);
            }

            if (target != null)
            {
                aimTargetPos = target.position + new Vector3(0f, 0.75f, 0f);

                MultiplayerCar mp = target.GetComponentInChildren<MultiplayerCar>();
                bool isLocal = mp.Player.IsLocal;
                if (isLocal)
                {
                    float distance = Vector3.Distance(transform.position, aimTargetPos);
                    // Only the target's local client decides a hit, which also needs
                    // minExplodeTime elapsed; Explode sends damage before ClearItem.
                    if (distance < hitRadius && explodeTimer >= minExplodeTime)
                    {
                        //hit
                        Explode(target);

                        WeaponManager.Instance.ClearItem(player.ID, itemId, gameObject);
                    }

                    // Here a rocket 0.2 s past the allowed explosion time is only logged; other
                    // clients clear theirs then, in case the hit message never arrives.
                    if (explodeTimer - 0.2f > minExplodeTime)
                    {
                        Debug.LogError("Rocket kusee");
                    }
                }
                else if (explodeTimer - 0.2f > minExplodeTime) //if something went wrong and the rocket didn't explode, force it to do so
                {
                    Debug.Log("clear big rocket");
                    WeaponManager.Instance.ClearItem(player.ID, itemId, gameObject);
                }
            }
        }

        UpdateInterpolation();
    }

    public void Explode(Transform target)
    {
        //important; do the explosion after the position of the rocket was updated correctly for all targets
        Vector3 source = target.position;
        // The blast is centred on the target kart, so any non-ghost kart within 20 of it is named,
        // possibly the shooter too.
        float radius = 20f;
        List<Player> clients = GameHelper.Instance.GetRoom().Clients;
        List<uint> sendDamagePlayerIds = new List<uint>(); //list to send the update around
        for (int i = 0; i < clients.Count; i++)
        {
            if (!clients[i].IsGhost)
            {
                GameObject kart = clients[i].Kart;
                float distance = Vector3.Distance(source, kart.transform.position);
                if (distance < radius)
                {
                    //send damage anyways to pop the balloons
                    sendDamagePlayerIds.Add(clients[i].ID);
                }
            }
        }

        WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, sendDamagePlayerIds,
            transform.position, false, true);

        // Also clears other items within 30 units of the rocket.
        WeaponManager.Instance.ClearItems(gameObject, transform.position, radius * 1.5f);
    }

    public void SearchForTarget()
    {
        if (!IsOwner())
            return;

        searchTimer = 0f;
        float minDist = float.MaxValue;
        Player newTarget = null;
        List<Player> clients = GameHelper.Instance.GetRoom().Clients;

        foreach (var client in clients)
        {
            if (!client.IsGhost && client != player)
            {
                GameObject kart = client.Kart;
                // Only karts whose LapCheck current position reads 0 are candidates.
                if (kart.GetComponent<LapCheck>().GetCurrentPosition() == 0)
                {
                    Vector3 heading = kart.transform.position - transform.position;
                    float dot = Vector3.Dot(heading, transform.forward);
                    if (dot < 0)
                        continue;

                    // Progress must lie within maxPercent of the kart's percent, wrapping at 1.
                    // Example: maxPercent 0.05 and a kart at 0.98 give plus 0.03 and minus 0.93;
                    // the wrapped branch accepts 0.93 to 1 and 0 to 0.03.
                    float kartPercent = kart.GetComponent<LapCheck>().GetSplineData().GetPercent();
                    float kartPercentPlus = kartPercent + maxPercent;
                    if (kartPercentPlus > 1)
                        kartPercentPlus -= 1;

                    float kartPercentMinus = kartPercent - maxPercent;
                    if (kartPercentMinus < 0)
                        kartPercentMinus += 1;

                    if (kartPercentPlus > kartPercentMinus)
                    {
                        if (previousValue > kartPercentPlus || previousValue < kartPercentMinus)
                            continue;
                    }
                    else
                    {
                        if (previousValue > kartPercentPlus && previousValue < kartPercentMinus)
                            continue;
                    }

                    float sqrDist = heading.sqrMagnitude;
                    // Nearest kart inside the ring wins; ties keep the first client.
                    if (sqrDist < minDist && sqrDist < maxTargetRadius * maxTargetRadius && sqrDist > minTargetRadius * minTargetRadius)
                    {
                        minDist = sqrDist;
                        newTarget = client;
                    }
                }
            }
        }

        if (newTarget != null)
        {
            SetTarget(newTarget, GameHelper.Instance.ServerTimeTcp + lockTime, true);
        }
        else
        {
            // No candidate: a locked rocket that lost its target drops back to SEARCH.
            state = RocketState.SEARCH;
        }
    }

    private void SetTarget(Player newTarget, double hitTime, bool sendRPC = true)
    {
        Debug.Log("Change rocket " + itemId + " target to player " + newTarget.ID);

        state = RocketState.LOCK;

        targetPlayer = newTarget;
        target = newTarget.Kart.transform;
        targetPhysics = newTarget.Kart.GetComponent<KartPhysicsController>();

        lockOffset = transform.position - target.position;
        lockDist = lockOffset.magnitude;
        lockedOnSpeed = Mathf.Max(lockDist / minExplodeTime, 0f);

        // A lock on the local player adds to the shared counter; OnDestroy removes it.
        if (newTarget.IsMe)
        {
            missilesOnPlayer++;
            UIController.Instance.targetLockController.ShowTargetLock();
        }
        else if (missilesOnPlayer <= 0)
        {
            UIController.Instance.targetLockController.HideTargetLock();
        }

        //calc spline using the time
        Vector3 velocityDir = Vector3.Project(velocity, transform.forward);
        // Built from rocket, forward-projected velocity and target; the LOCK branch only checks
        // that it exists.
        spline = new QuadraticSpline(transform.position, transform.position + velocityDir, target.position);
        // Remaining time to the shared hit time, clamped to 0..lockTime: hitTime T + 2 received at
        // T + 0.15 gives 1.85.
        splineTimer = Mathf.Clamp((float)(hitTime - GameHelper.Instance.ServerTimeTcp), 0f, lockTime);

        // Received RPCs pass false, so a lock is broadcast only by the client that picked it.
        if (sendRPC)
        {
            GameHelper.Instance.Send(RPCHelper.CreateRPC("SetTarget", itemId, newTarget.ID, hitTime),
                System.Net.Sockets.ProtocolType.Tcp);
        }
    }

    public void SetTargetRemote(params object[] input)
    {
        // Arguments are boxed: itemId as long, player ID as uint, hit time as double; the casts
        // need those exact types.
        long id = (long)input[0];
        Debug.Log("Rocket SetTargetRemote " + id);
        // Every rocket receives each SetTarget; only this itemId reacts.
        if (id == itemId)
        {
            uint playerId = (uint)input[1];
            Player newTarget = GameHelper.Instance.GetRoom().GetPlayer(playerId, true);
            if (newTarget == null)
            {
                Debug.LogError("Cannot change item " + id + " to player " + playerId + " because player not found!");
                return;
            }

            double hitTime = (double)input[2];

            SetTarget(newTarget, hitTime, false);
        }
    }

    public void UpdateInterpolation()
    {
        // Hands over the last call's pose and the current one, then stores the current pose as the
        // next starting pose.
        InterpolateData interpolateData = GetComponent<InterpolateData>();
        interpolateData.interpolateRotationFrom = oldRotation;
        interpolateData.interpolateRotationTo = transform.rotation;
        interpolateData.interpolatePositionFrom = oldPosition;
        interpolateData.interpolatePositionTo = transform.position;

        oldPosition = transform.position;
        oldRotation = transform.rotation;
    }

    public void InitFollow()
    {
        // Leaves initFollow false when the scene sampler is missing, so the next fixed step
        // retries.
        if (SceneReferences.Instance == null || SceneReferences.Instance.defaultSplineSampler == null)
            return;

        accelerationTimer = 0f;
        splineSampler = SceneReferences.Instance.defaultSplineSampler;
        initFollow = true;
        splineLength = splineSampler.SplineLength;
        // On a 1000-unit track, 50 units is 0.05.
        maxPercent = 50f / splineLength;

        MySplineResult res;
        LapCheck lc = player.Kart.GetComponent<LapCheck>();
        if (lc.OnShortcut)
        {
            onShortcut = true;
            shortcut = lc.CurrentShortcut;
            // Starting progress comes from projecting a point 20 ahead onto the whole spline, with
            // no window yet.
            res = shortcut.sampler.Project(
            transform.position + transform.forward * 20f, 0f, 1f, true);
        }
        else
        {
            res = splineSampler.Project(
            transform.position + transform.forward * 20f, 0f, 1f, true);
        }

        previousValue = res.GetPercent();
        aimPositionSpline = res.GetPosition() + res.GetDirection() * 20f + Vector3.up * yOffset;

        velocity = transform.forward * speed * 0.8f;
    }
}
