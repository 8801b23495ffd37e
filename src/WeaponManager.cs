using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Holds the weapons (a weapon's ID is its index), picks items from the drop tables, and carries
/// spawns, damage and item removal to every client.
/// </summary>
public class WeaponManager : MonoSingleton<WeaponManager>
{
	public static event Action<string, uint> OnWeaponResponse;

	public List<WeaponDef> weapons = new List<WeaponDef>();

	public override void OnAwake()
	{
		for (int i = 0; i < weapons.Count; i++)
		{
			weapons[i].ID = (ushort)i;
		}
		GameHelper.OnDataReceived += DataReceived;
		GameHelper.OnJoinedRoom += JoinedRoom;
	}

	void Start()
	{
		GameHelper.Instance.rpcHelper.Hook(SpawnItemRPC, "SpawnItem");
		GameHelper.Instance.rpcHelper.Hook(ClearItemRPC, "ClearItem");
		GameHelper.Instance.rpcHelper.Hook(DamageRPC, "Damage");
	}

	void OnDestroy()
	{
		GameHelper.OnDataReceived -= DataReceived;
		GameHelper.OnJoinedRoom -= JoinedRoom;
	}

	public WeaponDef GetWeaponWithID(string weaponID)
	{
		return weapons.Find(w => w.weaponID == weaponID);
	}

	/// <summary>
	/// The drop table as JSON: one list of distance areas per race position, each area
	/// {"length", "items": {weaponID: count}}. Without item drops every weapon weighs its
	/// position probability.
	/// </summary>
	public JToken GetJsonDef(List<ItemDistanceAreaList> itemDrops)
	{
		JArray table = new JArray();
		if (itemDrops == null || itemDrops.Count == 0)
		{
			int positions = Mathf.Max(1, weapons.Max(w => w.positionProbability.Count));
			for (int p = 0; p < positions; p++)
			{
				JObject items = new JObject();
				foreach (WeaponDef weapon in weapons)
				{
					items[weapon.weaponID] = weapon.GetProbability(p);
				}
				table.Add(new JArray(new JObject { ["length"] = 10f, ["items"] = items }));
			}
			return table;
		}
		foreach (ItemDistanceAreaList list in itemDrops)
		{
			JArray areas = new JArray();
			foreach (ItemDistanceArea area in list.Items)
			{
				JObject items = new JObject();
				foreach (ItemDropChanceDef drop in area.possibleItems)
				{
					items[drop.weapon.weaponID] = (items.Value<int?>(drop.weapon.weaponID) ?? 0) + drop.count;
				}
				areas.Add(new JObject { ["length"] = area.length, ["items"] = items });
			}
			table.Add(areas);
		}
		return table;
	}

	/// <summary>
	/// Picks from the room's drop table (or the position probabilities): the list of the race
	/// position, then the area that the distance to the first falls in, past the last area the
	/// last one; career items banned for players or bots are left out.
	/// </summary>
	public WeaponDef GetRandomWeapon(Player player, int position, float distanceToFirst)
	{
		JArray table = GameHelper.Instance.GetRoom().RoomData.GetValue<JArray>("Weapons") ?? (JArray)GetJsonDef(null);
		JArray areas = (JArray)table[Mathf.Clamp(position, 0, table.Count - 1)];
		JObject items = (JObject)areas.Last["items"];
		float end = 0f;
		foreach (JToken area in areas)
		{
			end += area.Value<float>("length");
			if (distanceToFirst < end)
			{
				items = (JObject)area["items"];
				break;
			}
		}

		List<WeaponDef> banned = null;
		if (GameManager.careerLevel != null && (GameManager.gameType == GameType.CAREER ||
			GameManager.gameType == GameType.CHALLENGE || GameManager.gameType == GameType.DRIFT_CHALLENGE))
		{
			banned = player.IsBot ? GameManager.careerLevel.bannedItemsBots : GameManager.careerLevel.bannedItems;
		}
		return PickWeapon(items, banned) ?? PickWeapon(items, null);
	}

	WeaponDef PickWeapon(JObject items, List<WeaponDef> banned)
	{
		var pool = items.Properties()
			.Select(p => new { weapon = GetWeaponWithID(p.Name), count = (int)p.Value })
			.Where(e => e.weapon != null && e.count > 0 && (banned == null || !banned.Contains(e.weapon)))
			.ToList();
		int pick = UnityEngine.Random.Range(0, pool.Sum(e => e.count));
		foreach (var e in pool)
		{
			pick -= e.count;
			if (pick < 0)
			{
				return e.weapon;
			}
		}
		return null;
	}

	/// <summary>
	/// Online the game server picks the item from the room's "Weapons" table and answers with
	/// {"WeaponResponse": {"weapon", "client"}}.
	/// </summary>
	public void RequestWeapon(int position, float distanceToFirst, uint clientId)
	{
		JObject json = new JObject();
		json["RequestWeapon"] = new JObject { ["position"] = position, ["distance"] = distanceToFirst, ["client"] = clientId };
		GameHelper.Instance.Send(new Message(json, Message.Type.CommandPacket), ProtocolType.Tcp);
	}

	void DataReceived(ProtocolType protocol, Message message)
	{
		if (message.IsCommand && message.Json.ContainsKey("WeaponResponse"))
		{
			JObject response = message.Json.GetValue<JObject>("WeaponResponse");
			Debug.Log("weapon response: " + response.ToString(Formatting.None));
			OnWeaponResponse?.Invoke(response.GetValue<string>("weapon"), response.GetValue<uint>("client"));
		}
	}

	void JoinedRoom()
	{
		// The server answers weapon requests from the room's table, which the master sets.
		if (GameHelper.Instance.GetPlayer().IsMaster && !GameHelper.Instance.GetRoom().RoomData.ContainsKey("Weapons"))
		{
			GameHelper.Instance.UpdateRoomData("Weapons", GetJsonDef(null));
		}
	}

	/// <summary>
	/// Damages the listed karts here and, unless localOnly, on every other client; clearItem also
	/// removes the item everywhere.
	/// </summary>
	public void SendDamageToAll(uint shooterID, long itemID, string weaponID, List<uint> playersHit, Vector3 position, bool localOnly, bool clearItem)
	{
		ApplyDamage(shooterID, itemID, weaponID, playersHit, position, clearItem);
		if (!localOnly)
		{
			GameHelper.Instance.Send(RPCHelper.CreateRPC("Damage", shooterID, itemID, weaponID, playersHit.ToArray(),
				position.x, position.y, position.z, clearItem), ProtocolType.Tcp);
		}
	}

	void DamageRPC(params object[] input)
	{
		List<uint> playersHit = new List<uint>();
		foreach (object id in (IEnumerable)input[3])
		{
			playersHit.Add(Convert.ToUInt32(id));
		}
		Vector3 position = new Vector3(Convert.ToSingle(input[4]), Convert.ToSingle(input[5]), Convert.ToSingle(input[6]));
		ApplyDamage(Convert.ToUInt32(input[0]), Convert.ToInt64(input[1]), (string)input[2], playersHit, position, (bool)input[7]);
	}

	void ApplyDamage(uint shooterID, long itemID, string weaponID, List<uint> playersHit, Vector3 position, bool clearItem)
	{
		Room room = GameHelper.Instance.GetRoom();
		foreach (uint id in playersHit)
		{
			Player hit = room.GetPlayer(id);
			if (hit != null && hit.Kart != null)
			{
				hit.Kart.GetComponent<DamageController>().ReceiveDamageThisClient(shooterID, weaponID);
			}
		}
		if (clearItem)
		{
			// The karts hit show their own explosions; the big rocket and a blast that hit no one
			// explode where the item is.
			if ((playersHit.Count == 0 && weaponID != "EMP") || weaponID == "BIG_ROCKET")
			{
				ParticleManager.ptr.CreateExplosion(position, weaponID, null);
			}
			RemoveItem(shooterID, itemID, null);
		}
	}

	/// <summary>
	/// Removes a player's item here and on every other client.
	/// </summary>
	public void ClearItem(uint playerID, long itemID, GameObject item)
	{
		RemoveItem(playerID, itemID, item);
		GameHelper.Instance.Send(RPCHelper.CreateRPC("ClearItem", playerID, itemID), ProtocolType.Tcp);
	}

	void ClearItemRPC(params object[] input)
	{
		RemoveItem(Convert.ToUInt32(input[0]), Convert.ToInt64(input[1]), null);
	}

	void RemoveItem(uint playerID, long itemID, GameObject item)
	{
		Player owner = GameHelper.Instance.GetRoom().GetPlayer(playerID);
		PlayerItem playerItem;
		if (owner != null && owner.PlayerItems.TryGetValue(itemID, out playerItem))
		{
			owner.PlayerItems.Remove(itemID);
			if (item == null)
			{
				item = playerItem.GameObject;
			}
		}
		if (item != null)
		{
			Destroy(item);
		}
	}

	/// <summary>
	/// Clears, on every client, the other spawned items with a collider within radius.
	/// </summary>
	public void ClearItems(GameObject source, Vector3 position, float radius)
	{
		foreach (BaseSpawnable item in BaseSpawnable.GetSpawned())
		{
			if (item.gameObject != source && item.GetComponentInChildren<Collider>() != null &&
				Vector3.Distance(item.transform.position, position) < radius)
			{
				ClearItem(item.player.ID, item.itemId, item.gameObject);
			}
		}
	}

	/// <summary>
	/// A relayed spawn: the owner's item made here at the owner's pose, unless its weapon is not
	/// spawned remotely.
	/// </summary>
	void SpawnItemRPC(params object[] input)
	{
		Player owner = GameHelper.Instance.GetRoom().GetPlayer(Convert.ToUInt32(input[0]));
		ushort spawnID = Convert.ToUInt16(input[1]);
		ushort weaponID = Convert.ToUInt16(input[2]);
		WeaponDef weapon = weapons[weaponID];
		if (owner == null || weapon.ignoreRemoteSpawn || weapon.itemPrefab == null)
		{
			return;
		}
		float[] pose = input.Skip(3).Select(Convert.ToSingle).ToArray();
		GameObject instance = Instantiate(weapon.itemPrefab, new Vector3(pose[0], pose[1], pose[2]),
			new Quaternion(pose[3], pose[4], pose[5], pose[6]));
		instance.GetComponent<BaseSpawnable>().SetIDs(owner, spawnID, weaponID);
	}
}


[CreateAssetMenu(fileName = "WeaponDef", menuName = "Weapons/WeaponDef", order = 2)]
public class WeaponDef : ScriptableObject
{
	[HideInInspector]
	public ushort ID;

	public string weaponID = "";
	public Sprite weaponIcon;
	public Sprite phase2Icon;

	public GameObject itemPrefab;

	public bool isMultiPhase;
	public bool ignoreRemoteSpawn;

	public List<int> positionProbability = new List<int>();

	/// <summary>
	/// Position is clamped into the list, so positions past the end use the last entry and
	/// negatives use the first.
	/// </summary>
	public int GetProbability(int position)
	{
		position = Mathf.Clamp(position, 0, positionProbability.Count-1);
		if (position >= 0)
		{
			return positionProbability[position];
		}
		// Only reached when the list is empty, where every position gets 10.
		return 10;
	}
}


[System.Serializable]
public class ItemDistanceAreaList
{
	public List<ItemDistanceArea> Items;
}

[System.Serializable]
public class ItemDropChanceDef
{
	public WeaponDef weapon;
	/// <summary>
	/// Weight of this item within the area's drop pool.
	/// </summary>
	public int count;
}

[System.Serializable]
public class ItemDistanceArea
{
	public string areaID;
	/// <summary>
	/// Default length of a distance band, 10 units.
	/// </summary>
	public float length = 10.0f;
	public List<ItemDropChanceDef> possibleItems = new List<ItemDropChanceDef>();
}
