/*
 * Drives an AI kart's item use. A weapon-change event records which item the kart holds and resets
 * a randomized delay. A per-frame update, called from outside, advances that delay and hands
 * control to a per-item routine that decides when to call TryUseWeapon. Items with two phases
 * (bomb, TNT, explosive boost) get a second event with phase 1, which switches their routine into
 * a timing mode that uses state saved earlier, such as bombTime or the placed TNT position. The AI
 * difficulty value feeds Mathf.Lerp calls that widen search radii and timing spread for easy AI
 * and tighten them for hard AI.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAIController : MonoBehaviour
{
    /// <summary>
    /// Internal item categories; weapon IDs outside the known strings map to OTHER and are used
    /// through the plain timer path.
    /// </summary>
    enum WeaponType
    {
        NO_WEAPON,
        BOMB,
        TNT,
        EMP,
        HORN,
        ROCKET,
        MINE,
        COIN,
        BOOST,
        EXP_BOOST,
        OVERCHARGE,
        OTHER
    }

    WeaponController weaponController;
    KartPhysicsController kartPhysics;
    KartAIController aiController;
    LapCheck lapCheck;
    DrivingLaneController drivingLaneController;
    Transform kartTransform;

    WeaponType currentWeapon;

    /// <summary>
    /// Room clients, scanned on every targeting decision; ghost entries and this kart itself are
    /// skipped in each scan.
    /// </summary>
    List<Player> players;

    /// <summary>
    /// weaponTimer counts seconds since the last ResetTimer call; routines act once it passes
    /// weaponTime, the random or fixed threshold set there.
    /// </summary>
    float weaponTimer;
    float weaponTime;

    #region Boost
    /// <summary>
    /// Set by SetUseBoostAtShortcut; while true, boost items ignore the normal timer and fire when
    /// boostShortcutTimer counts down to zero.
    /// </summary>
    bool useBoostAtShortcut;
    float boostShortcutTimer = .0f;
    #endregion
    #region TNT
    /// <summary>
    /// tntPhase2 marks a placed charge, tntFirstCheck marks that the first proximity check has run,
    /// and tntTimer counts seconds since then toward forced detonation at tntMaxWaitTime.
    /// </summary>
    float tntTimer;
    bool tntFirstCheck;
    bool tntPhase2;
    Vector3 tntPos = Vector3.zero;

    float tntMinWaitTime = 1f;
    float tntMaxWaitTime = 3f;
    /// <summary>
    /// Base detonation radius around tntPos; easy AI adds up to 10 more units.
    /// </summary>
    float tntRadius = 10f;
    #endregion
    #region Bomb
    bool bombPhase2;
    /// <summary>
    /// Flight time to the predicted intercept plus difficulty jitter, saved in UseBomb and used as
    /// the phase-1 delay in OnWeaponChanged.
    /// </summary>
    float bombTime;
    float bombSpeed;
    #endregion
    #region Horn
    /// <summary>
    /// hornRadius is read from the HornController on the item prefab; hornTimer counts seconds
    /// since the first horn check and, over hornMaxTime, lowers the number of nearby karts needed
    /// to fire.
    /// </summary>
    float hornRadius;
    float hornTimer;
    bool hornFirstCheck;
    float hornMaxTime = 7f;
    #endregion
    #region Explosive Boost
    bool explosiveBoostPhase2;
    #endregion

    /// <summary>
    /// Components are looked up on this object or its parents; kartTransform is later compared
    /// against each player's kart transform to skip this kart.
    /// </summary>
    private void OnEnable()
    {
        weaponController = GetComponentInParent<WeaponController>();
        kartPhysics = GetComponentInParent<KartPhysicsController>();
        aiController = GetComponent<KartAIController>();
        drivingLaneController = GetComponent<DrivingLaneController>();
        lapCheck = GetComponentInParent<LapCheck>();

        kartTransform = kartPhysics.transform;

        weaponController.OnWeaponChanged += OnWeaponChanged;
        
		players = GameHelper.Instance.GetRoom().Clients;
        
    }

    private void OnDisable()
    {
        if (weaponController)
        {
            weaponController.OnWeaponChanged -= OnWeaponChanged;
        }
    }

    #region External Events
    /// <summary>
    /// Arms a random countdown of 0.7 to 0.9 seconds after which a held boost-type item is used,
    /// bypassing the shortcut-distance check in UseBoost.
    /// </summary>
    public void SetUseBoostAtShortcut()
    {
        useBoostAtShortcut = true;
        boostShortcutTimer = Random.Range(0.7f, 0.9f);
    }
    #endregion

    /// <summary>
    /// Must be called once per frame by the owner; nothing runs while no weapon is held or after
    /// this kart has finished, and weaponTimer does not advance in those cases.
    /// </summary>
    public void ManualLateUpdate()
    {
        if (currentWeapon == WeaponType.NO_WEAPON)
            return;

        //No items after you've finished the race
        if (lapCheck.GetPlayerResult().finished)
            return;

        weaponTimer += Time.deltaTime;

        // OVERCHARGE, BOOST and EXP_BOOST share the boost logic, TNT and MINE share the placeable
        // logic, and EMP, ROCKET, COIN and OTHER fire once the timer elapses.
        switch (currentWeapon)
        {
            case WeaponType.BOMB:
                UseBomb();
                break;
            case WeaponType.HORN:
                UseHorn();
                break;
            case WeaponType.OVERCHARGE:
            case WeaponType.BOOST:
            case WeaponType.EXP_BOOST:
                UseBoost();
                break;
            case WeaponType.TNT:
            case WeaponType.MINE:
                UsePlaceableWeapon();
                break;
            default:
                UseWeapon();
                break;
        }
    }

    void UseWeapon()
    {
        if (weaponTimer > weaponTime)
        {
            weaponController.TryUseWeapon();
        }
    }

    /// <summary>
    /// Before placement the item is dropped when the road angle exceeds a difficulty threshold;
    /// after placement (only TNT sets tntPhase2) the charge is set off once another kart is near
    /// tntPos, or regardless after tntMaxWaitTime.
    /// </summary>
    void UsePlaceableWeapon()
    {
        // The forced-detonation clock starts only at the first proximity check, which itself waits
        // tntMinWaitTime, so with no targets the charge goes off roughly 1 + 3 seconds after
        // placement.
        if (tntFirstCheck && tntPhase2)
        {
            tntTimer += Time.deltaTime;
            if (tntTimer > tntMaxWaitTime)
            {
                weaponController.TryUseWeapon();
                return;
            }
        }

        if (weaponTimer < weaponTime)
            return;

        if (tntPhase2)
        {
            tntFirstCheck = true;
            int numTargetsTNT = 0;

            // Example: difficulty 0 gives radius 20 and radiusSqr 400; difficulty 1 gives radius
            // 10 and radiusSqr 100. Mathf.Lerp clamps, so difficulty outside 0..1 acts like the
            // nearest end.
            float diffExpand = Mathf.Lerp(10f, 0f, aiController.GetItemDifficulty());
            float radiusSqr = Mathf.Pow(tntRadius + diffExpand, 2);

            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].IsGhost)
                    continue;

                Transform kart = players[i].Kart.transform;

                if (kart == kartTransform)
                    continue;

                float distSqr = (kart.position - tntPos).sqrMagnitude;

                if (distSqr < radiusSqr)
                    numTargetsTNT++;
            }

            if (numTargetsTNT > 0)
            {
                weaponController.TryUseWeapon();
                return;
            }
            else
                ResetTimer(.5f, 1f);
        }
        else
        {
            // Easy AI drops at any positive road angle; at difficulty 1 the angle must exceed 20.
            // Otherwise the check repeats in 0.5 to 1 seconds.
            float minRoadAngle = Mathf.Lerp(0, 20, aiController.GetItemDifficulty());
            if (aiController.RoadAngle > minRoadAngle)
            {
                weaponController.TryUseWeapon();
                return;
            }
            else
                ResetTimer(.5f, 1f);

        }
    }

	/// <summary>
	/// Before throwing, looks for a kart ahead and 15 to 100 units away whose predicted position
	/// the bomb can meet; once bombPhase2 is set, it waits out weaponTime and calls TryUseWeapon
	/// again.
	/// </summary>
	void UseBomb()
	{
		if (bombPhase2)
        {
            if (weaponTimer > weaponTime)
                weaponController.TryUseWeapon();

            return;
        }

		if (weaponTimer < weaponTime)
			return;

		for (int i = 0; i < players.Count; i++)
		{
			if (players[i].IsGhost)
				continue;
			Transform kart = players[i].Kart.transform;

			if (kart == kartTransform)
				continue;

			Vector3 targetPos = kart.position - kartTransform.position;
            float targetDistance = targetPos.magnitude;

			if (Vector3.Dot(targetPos, kartTransform.forward) <= 0f) //Behind us
				continue;

			if (targetDistance < 15f || targetDistance > 100) //Too close or too far away
				continue;

			Vector3 targetVel = kart.GetComponent<KartPhysicsController>().GetVelocity();

			// Intercept time t solves |D + Vt| = s·t, with D the offset to the target, V its
			// velocity and s the bomb speed, giving (s² − |V|²)t² − 2(D·V)t − d² = 0. Example: s
			// 60 and a stationary target 30 away give a 3600, b 0, c −900 and roots ±0.5.
			float a = bombSpeed * bombSpeed - Mathf.Pow(targetVel.magnitude, 2);

			float b = 2f * targetVel.magnitude * targetDistance * Vector3.Dot(targetVel.normalized, -targetPos.normalized);

			float c = -Mathf.Pow(targetDistance, 2);

			float lhs = 0f;
			float rhs = 0f;
			if (MathHelper.QuadraticFormula(a, b, c, ref lhs, ref rhs))
			{
				float t = 0f;

				// The smallest non-negative root is the earliest intercept; when both roots are
				// negative the target cannot be reached and is skipped.
				if (lhs < 0f && rhs < 0f)
				{
					continue;
				}
				else if (lhs < 0f && rhs >= 0f)
				{
					t = rhs;
				}
				else if (lhs >= 0f && rhs < 0f)
				{
					t = lhs;
				}
				else
				{
					t = lhs < rhs ? lhs : rhs;
				}

				//Solved for time
				Vector3 targetProj = kart.position + targetVel * t;
				// The throw direction is taken as the kart's velocity plus a forward push of 55;
				// the bomb is projected along it at bombSpeed for comparison with the target's
				// projected position.
				Vector3 myVelExt = kartPhysics.GetVelocity() + kartTransform.forward * 55;
				Vector3 myProj = kartTransform.position + myVelExt.normalized * bombSpeed * t;

				// The threshold is a squared distance: 50 (about 7 units) for easy AI and 4 (2
				// units) at difficulty 1.
				float diffExpand = Mathf.Lerp(50, 4, aiController.GetItemDifficulty());
				if ((targetProj - myProj).sqrMagnitude > diffExpand)
					continue;

				float diffTiming = Mathf.Lerp(1, 0, aiController.GetItemDifficulty());
				// At difficulty 1 bombTime equals t; at difficulty 0 it is drawn from t − 0.5 to t
				// + 1.
				bombTime = Random.Range(t - diffTiming / 2, t + diffTiming);

				weaponController.TryUseWeapon();
				bombPhase2 = true;
				return;
			}
		}

		// No reachable target this frame, so try again in 0.1 to 0.3 seconds.
		ResetTimer(.1f, .3f);
	}

    /// <summary>
    /// Target requirement example: a hornTimer of 0 needs 2 karts in range, 3.5 seconds needs 1,
    /// and 7 seconds needs 0, so the horn is always used by then.
    /// </summary>
    void UseHorn()
    {
        if (hornFirstCheck)
        {
            hornTimer += Time.deltaTime;
        }

        if (weaponTimer < weaponTime)
            return;

        hornFirstCheck = true;

        int numTargetsHorn = 0;

        float diffExpand = Mathf.Lerp(5f, 0f, aiController.GetItemDifficulty());
        float radiusSqr = Mathf.Pow(hornRadius + diffExpand, 2);

        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].IsGhost)
                continue;

            Transform kart = players[i].Kart.transform;

            if (kart == kartTransform)
                continue;

            float distSqr = (kart.position - kartTransform.position).sqrMagnitude;

            if (distSqr < radiusSqr)
                numTargetsHorn++;
        }

        float numTargetsNeededHorn = Mathf.Lerp(2, 0, hornTimer / hornMaxTime);

        if (numTargetsHorn >= numTargetsNeededHorn)
        {
            weaponController.TryUseWeapon();
            return;
        }
        else
            ResetTimer(.5f, 1.25f);
    }

    /// <summary>
    /// Three modes in priority order: a pending explosive boost waits for the timing from
    /// ExplosiveBoostPhase2, a shortcut request counts down boostShortcutTimer, and otherwise the
    /// boost is used once the timer elapses, unless the kart is within difficulty × 0.2 of a
    /// shortcut, in which case it is held for another 2 to 8 seconds.
    /// </summary>
    void UseBoost()
    {
        if (explosiveBoostPhase2)
        {
            if (weaponTimer < weaponTime)
                return;

            weaponController.TryUseWeapon();
            explosiveBoostPhase2 = false;
            return;
        }

        if (useBoostAtShortcut)
        {
            if (boostShortcutTimer <= 0f)
            {
                weaponController.TryUseWeapon();
                useBoostAtShortcut = false;
                return;
            }

            boostShortcutTimer -= Time.deltaTime;
            return;
        }

        if (weaponTimer > weaponTime)
        {
            float dist = aiController.GetItemDifficulty() * 0.2f;

            if (aiController.DistToClosestShortcut > dist)
            {
                weaponController.TryUseWeapon();
                return;
            }
            else
                ResetTimer(2f, 8f);
        }
    }

    /// <summary>
    /// Called on the phase-1 event of EXP_BOOST; the spawned item is cast to
    /// ExplosiveBoostController to read its ExplodeTime.
    /// </summary>
    void ExplosiveBoostPhase2()
    {
        explosiveBoostPhase2 = true;

        ExplosiveBoostController eBoost = (ExplosiveBoostController)weaponController.GetSpawnedItem();

        //House some of the timing logic here
        float dif = Mathf.Lerp(0.5f, 0f, aiController.GetItemDifficulty());
        // Example: ExplodeTime 2 at difficulty 0 gives dif 0.5 and a time drawn from 1.5 to about
        // 2.17, minus 0.04; at difficulty 1 it is exactly 1.96.
        weaponTime = Random.Range(eBoost.ExplodeTime - dif, eBoost.ExplodeTime + dif / 3) - .04f;
        weaponTimer = 0f;
    }

	/// <summary>
	/// Ignored while the AI is inactive, so item state stays as it was. A null weapon clears every
	/// phase flag and timer; otherwise a default 2 to 8 second delay is set before the switch, and
	/// phase-1 cases overwrite it with their own delay.
	/// </summary>
	private void OnWeaponChanged(WeaponDef weapon, int phase)
	{
		if (!aiController.IsAIActive())
			return;

		if (weapon == null)
		{
            currentWeapon = WeaponType.NO_WEAPON;
            explosiveBoostPhase2 = false;
            bombPhase2 = false;
            tntPhase2 = false;
            tntFirstCheck = false;
            tntTimer = 0f;
            hornTimer = 0f;
            hornFirstCheck = false;
			return;
		}

		Debug.Log("AI got weapon: " + weapon.weaponID);

        ResetTimer();

        switch (weapon.weaponID)
        {
			case "BOMB":
			{
                currentWeapon = WeaponType.BOMB;

				// The prefab's projectile speed is the s used in the intercept equation of
				// UseBomb.
				bombSpeed = weapon.itemPrefab.GetComponent<GrenadeController>().speed;

				if (phase == 1)
				{
					bombPhase2 = true;
                    ResetTimer(bombTime);
				}
				break;
			}
			case "TNT":
			{
                currentWeapon = WeaponType.TNT;

				if (phase == 1)
				{
					tntPhase2 = true;
                    ResetTimer(tntMinWaitTime);
                    // The placed item's position becomes the centre of the proximity checks in
                    // UsePlaceableWeapon.
                    tntPos = weaponController.GetSpawnedItem().transform.position;
				}
				break;
			}
			case "EMP":
			{
                currentWeapon = WeaponType.EMP;
				break;
			}
			case "HORN":
			{
				hornRadius = weapon.itemPrefab.GetComponent<HornController>().hornRadius;

                currentWeapon = WeaponType.HORN;
				break;
			}
			case "ROCKET":
			{
                currentWeapon = WeaponType.ROCKET;
				break;
			}
			case "MINE":
			{
                currentWeapon = WeaponType.MINE;
				break;
			}
			case "COIN":
            {
                currentWeapon = WeaponType.COIN;
				break;
			}
			case "BOOST":
			{
                currentWeapon = WeaponType.BOOST;
				break;
			}
            case "OVERCHARGE":
            {
                currentWeapon = WeaponType.OVERCHARGE;
                break;
            }
			case "EXP_BOOST":
			{
                currentWeapon = WeaponType.EXP_BOOST;
				if (phase == 1)
				{
					ExplosiveBoostPhase2();
				}
				break;
			}
			default:
			{
                currentWeapon = WeaponType.OTHER;
				break;
			}
        }
	}

	/// <summary>
	/// Starts a new wait with a uniformly random threshold between min and max.
	/// </summary>
	void ResetTimer(float min = 2.0f, float max = 8.0f)
	{
		weaponTimer = 0f;
		weaponTime = Random.Range(min, max);
	}

	/// <summary>
	/// Starts a new wait of an exact length, used for the phase-1 delays.
	/// </summary>
	void ResetTimer(float time)
	{
		weaponTimer = 0f;
		weaponTime = time;
	}
}
