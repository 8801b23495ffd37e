using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;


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
		if (positionProbability.Count > position)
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
