/*
 * Holds the kart catalog and builds kart instances: race karts as a copy of the shared root with
 * the chosen model attached, and separate garage display models. It also saves the chosen kart,
 * skin and upgrade levels to the user's data. Unknown kart IDs fall back to the first kart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KartManager : MonoSingleton<KartManager>
{
	/// <summary>
	/// Also sets selectedKart as a side effect; the model's local transform is reset under the new
	/// root before AttachToParent runs.
	/// </summary>
	public GameObject GetKartInstance(string kartID)
	{
		this.selectedKart = this.GetKartIndex(kartID);
		GameObject kartRoot = UnityEngine.Object.Instantiate<GameObject>(this.sharedKart);
		GameObject kartModel = UnityEngine.Object.Instantiate<GameObject>(this.karts[this.selectedKart].gameObject);
		kartModel.transform.SetParent(kartRoot.transform, false);
		kartModel.transform.localPosition = Vector3.zero;
		kartModel.transform.localRotation = Quaternion.identity;
		kartModel.transform.localScale = Vector3.one;
		kartModel.GetComponent<KartDef>().AttachToParent();
		return kartRoot;
	}

	/// <summary>
	/// Returns 0 for an unknown ID, the same result as a match on the first kart.
	/// </summary>
	public int GetKartIndex(string kartID)
	{
		for (int i = 0; i < this.karts.Count; i++)
		{
			if (this.karts[i].kartID == kartID)
			{
				return i;
			}
		}
		return 0;
	}

	public KartDef GetKartDef(string kartID)
	{
		for (int i = 0; i < this.karts.Count; i++)
		{
			if (this.karts[i].kartID == kartID)
			{
				return this.karts[i];
			}
		}
		return this.karts[0];
	}

	/// <summary>
	/// Picks the first kart whose blueprint count is zero, else the first kart.
	/// </summary>
	public string GetDefaultKartID()
	{
		for (int i = 0; i < this.karts.Count; i++)
		{
			if (MonoSingleton<Shared>.Instance.GetBlueprintCount(this.karts[i].kartID) == 0)
			{
				return this.karts[i].kartID;
			}
		}
		return this.karts[0].kartID;
	}

	/// <summary>
	/// The garage selector's skin index must be valid for this kart's kartSkins; the saved data
	/// holds the four upgrade slots read per kart.
	/// </summary>
	public void SelectKart(int index)
	{
		this.selectedKart = index;
		KartDef kart = this.GetKart(this.selectedKart);
		int totalUpgradeLevel = 0;
		string kartID = this.GetKart(this.selectedKart).kartID;
		int currentSkin = MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentSkin();
		string skinID = kart.kartSkins[currentSkin].skinID;
		int[] upgradeLevels = new int[4];
		for (int i = 0; i < 4; i++)
		{
			int upgradeLevel = User.Me.GetUpgradeLevel(kartID, i);
			upgradeLevels[i] = upgradeLevel;
			totalUpgradeLevel += upgradeLevel;
		}
		User.Me.ChangeUserData("KART", PlayerDataHelper.GetKartJson(kartID, skinID, upgradeLevels));
	}

	public int GetSelectedKartIndex()
	{
		return this.selectedKart;
	}

	/// <summary>
	/// Out-of-range indices clamp to the nearest valid one, e.g. 7 with five karts gives 4.
	/// </summary>
	public KartDef GetKart(int index)
	{
		index = Mathf.Clamp(index, 0, this.karts.Count - 1);
		return this.karts[index].GetComponent<KartDef>();
	}

	public KartDef GetSelectedKart()
	{
		this.selectedKart = Mathf.Clamp(this.selectedKart, 0, this.karts.Count - 1);
		return this.karts[this.selectedKart].GetComponent<KartDef>();
	}

	public GameObject GetVisualKartInstance(int kartIndex)
	{
		// Clamped by the karts count, so garageKarts needs at least as many entries as karts.
		kartIndex = Mathf.Clamp(kartIndex, 0, this.karts.Count - 1);
		GameObject visualKart = UnityEngine.Object.Instantiate<GameObject>(this.garageKarts[kartIndex]);
		visualKart.transform.localPosition = Vector3.zero;
		visualKart.transform.localRotation = Quaternion.identity;
		visualKart.transform.localScale = Vector3.one;
		return visualKart;
	}

	public GameObject sharedKart;

	public List<KartDef> karts = new List<KartDef>();

	public List<GameObject> garageKarts = new List<GameObject>();

	private int selectedKart;
}
