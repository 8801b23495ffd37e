/*
 * Gives a kart one held weapon: picks one up from item boxes, uses it, and tells listeners through
 * OnWeaponChanged. An item box gives a fixed override item, a server answer in multiplayer (which
 * comes back later through WeaponManager.OnWeaponResponse), or a local random pick. Using a
 * multi-phase weapon takes two calls: the first spawns the item and keeps the weapon at phase 1,
 * and the second activates that item's phase 2 and clears the weapon.
 */
using UnityEngine;

public class WeaponController : MonoBehaviour
{
	private ushort weaponUseID = 1;
	private WeaponDef currentWeapon;

	public System.Action<WeaponDef, int> OnWeaponChanged;

	private MultiplayerCar multiplayerCar;
	private BaseSpawnable spawned;
	private int currentPhase = 0;

	private bool usedWeaponFlag = false;

	public bool UsedWeaponFlag
	{
		get
		{
			// Reading the flag resets it, so each use is reported to only one caller.
			bool ret = usedWeaponFlag;
			usedWeaponFlag = false;
			return ret;
		}
		private set
		{
			usedWeaponFlag = value;
		}
	}

	GameObject lastItemInstance;

	void Awake()
	{
		multiplayerCar = GetComponent<MultiplayerCar>();
		WeaponManager.OnWeaponResponse += OnWeaponResponse;
	}

	void OnDestroy()
	{
		WeaponManager.OnWeaponResponse -= OnWeaponResponse;
	}

	void OnWeaponResponse(string weaponID, uint clientID)
	{
		// Every controller subscribes to the static event, so only the local player's kart whose
		// ID matches the response takes the item.
		if (clientID == multiplayerCar.Player.ID && multiplayerCar.Player.IsLocal)
		{
			Debug.Log("receive item from server: " + clientID + ":" + multiplayerCar.Player.ID + " is local:" + multiplayerCar.Player.IsLocal);
			ReceiveItem(weaponID);
		}
	}

	public bool HasWeapon()
	{
		return currentWeapon != null;
	}

	public bool HasInvincibility()
	{
		foreach (PlayerItem playerItem in multiplayerCar.Player.PlayerItems.Values)
		{
			var itemObject = playerItem.GameObject;
			if (itemObject != null && itemObject.GetComponent<OverchargeController>() != null)
			{
				return true;
			}
		}
		return false;
	}

	public bool HasBoost()
	{
		if (currentWeapon == null)
		{
			return false;
		}
		return currentWeapon.weaponID == "BOOST" || currentWeapon.weaponID == "EXP_BOOST" || currentWeapon.weaponID == "OVERCHARGE";
	}

	public string CurrentWeaponID()
	{
		if (currentWeapon == null)
		{
			return ""; 
		}

		return currentWeapon.weaponID;
	}
	public BaseSpawnable GetSpawnedItem()
	{
		return spawned;
	}

	public void ManualUpdate()
	{
		// A TNT already placed (phase 1) whose instance has been destroyed, which Unity's ==
		// reports as null, drops the held item so no phase 2 remains.
		if (currentWeapon != null 
			&& currentWeapon.weaponID == "TNT" 
			&& currentPhase > 0 
			&& lastItemInstance == null)
		{
			ClearItem();
		}
	}

	public void OnTriggerEnter(Collider other)
	{
		if (other.tag == "collectable")
		{
			if (other.GetComponent<ItemBoxController>())
			{
				// Collecting runs on every client, but only the local player is given an item.
				other.GetComponent<BaseCollectable>().Collect(gameObject);

				if (!multiplayerCar.Player.IsLocal)
					return;

				string overrideItem = other.GetComponent<ItemBoxController>().overrideItemID;
				// A non-empty override item on the box wins over any drop-table pick.
				if (overrideItem.Length > 0)
				{
					ReceiveItem(overrideItem);
				}
				else
				{
					float distanceFromFirst = GetComponent<LapCheck>().GetDistanceToFirst();
					int position = GetComponent<LapCheck>().GetCurrentPosition();

					if (GameManager.gameType == GameType.MULTIPLAYER)
					{
						WeaponManager.Instance.RequestWeapon(position, distanceFromFirst, multiplayerCar.Player.ID);
					}
					else
					{
						var newWeapon = WeaponManager.Instance.GetRandomWeapon(multiplayerCar.Player, position, distanceFromFirst);
						ReceiveItem(newWeapon.weaponID);
					}
				}
			}
		}
	}

	public void ReceiveItem(string itemID)
	{
		if (multiplayerCar.Player.IsMe)
		{
			MonoSingleton<SoundManager>.Instance.PlaySound2D("BOX_COLLECT");
		}
		WeaponDef newWeapon = WeaponManager.Instance.GetWeaponWithID(itemID);
		CollectWeapon(newWeapon);
	}

	void CollectWeapon(WeaponDef newWeapon)
	{
		// A second item is ignored while one is held.
		if (currentWeapon == null)
		{
			ChangeWeapon(newWeapon);
		}
		else
		{
			Debug.Log("already had a weapon");
		}
	}

	public void TryUseWeapon()
	{
		OnUseWeapon();
	}

	void OnUseWeapon()
	{
		// Nothing happens while the kart is taking damage, and weaponUseID is not advanced.
		if (currentWeapon != null && !GetComponent<DamageController>().IsTakingDamage())
		{
			Debug.Log("use weapon");
			bool used = UseWeapon(currentWeapon);
			if (used)
			{
				ChangeWeapon(null);
			}
			else
			{
				// A false result (a multi-phase first use) keeps the same weapon at phase 1.
				ChangeWeapon(currentWeapon, 1);
			}

			// Each use gets a new spawn ID (1, 2, 3...), and the ushort wraps after 65535.
			weaponUseID++;
		}
	}

	public void ClearItem()
	{
		ChangeWeapon(null);
	}

	void ChangeWeapon(WeaponDef newWeapon, int phase = 0)
	{
		currentWeapon = newWeapon;
		currentPhase = phase;

		if (OnWeaponChanged != null) OnWeaponChanged(currentWeapon, phase);
	}

	public bool UseWeapon(WeaponDef weapon)
	{
		Debug.Log("use weapon: " + weapon.ID);
		UsedWeaponFlag = true;

		if (weapon.isMultiPhase)
		{
			// what phase?
			bool isFirstPhase = true;

			// an existing instance spawned by this item means the first phase was already used
			if (lastItemInstance != null)
			{
				var spawnable = lastItemInstance.GetComponent<BaseSpawnable>();
				if (spawnable != null && spawnable.weaponIdString == weapon.weaponID)
				{
					isFirstPhase = false;
				}
			}

			// Phase 1 alone forces phase 2, even when the spawned instance is gone.
			if (currentPhase > 0) isFirstPhase = false;

			// first use: instantiate and return false, so the item is kept for the second phase
			if (isFirstPhase)
			{
				Debug.Log("instantiate multiphase item: " + weapon.ID);
				GameObject spawnObject = GameObject.Instantiate(weapon.itemPrefab);
				InitWeaponInstance(multiplayerCar.Player, weaponUseID, weapon.ID, spawnObject);

				lastItemInstance = spawnObject;

				return false;
			}
			else
			{
				if (lastItemInstance != null)
				{
					Debug.Log("activate multiphase item 2 phase: " + weapon.ID);
					lastItemInstance.GetComponent<BaseSpawnable>().ActivatePhase2();
				}
			}
			// The weapon is cleared here, and the caller also sets it to null when this returns
			// true.
			ClearItem();
			return true;
		}

		if (weapon.itemPrefab != null)
		{
			Debug.Log("instantiate single phase: " + weapon.ID);
			GameObject spawnObject = GameObject.Instantiate(weapon.itemPrefab);
			InitWeaponInstance(multiplayerCar.Player, weaponUseID, weapon.ID, spawnObject);
		}
		else
		{
			Debug.Log("skip instantiate: " + weapon.ID);
		}
		return true;
	}

	void InitWeaponInstance(Player player, ushort spawnID, ushort weaponID, GameObject instance)
	{
		var spawnable = instance.GetComponent<BaseSpawnable>();
		spawnable.SetIDs(player, spawnID, weaponID);
		// Only the latest instance is kept, and GetSpawnedItem returns it.
		spawned = spawnable;
	}
}
