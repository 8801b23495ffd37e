/*
 * Rebuilds the options list each time the menu is enabled: for each configured category it asks
 * SettingsManager for that category's settings, instantiates a prefab matching each setting's
 * type, and wraps the items in a category container under contentRoot. Every spawned object is
 * tracked so the next enable can destroy it first, and disabling the menu saves settings.
 */
using System.Collections.Generic;
using UnityEngine;

public class OptionsMenuController : MonoBehaviour
{
	private void OnEnable()
	{
		// Clears objects from the previous enable so reopening the menu does not duplicate
		// entries.
		this.ClearSettingsItems();
		for (int i = 0; i < this.categories.Count; i++)
		{
			this.CreateSettingCategory(this.categories[i]);
		}
	}

	private void OnDisable()
	{
		MonoSingleton<SettingsManager>.Instance.SaveSettingOverloads();
	}

	private void ClearSettingsItems()
	{
		for (int i = 0; i < this.clearItems.Count; i++)
		{
			UnityEngine.Object.Destroy(this.clearItems[i]);
		}
		this.clearItems.Clear();
	}

	private void CreateSettingCategory(string category)
	{
		List<Setting> settingsOfCategory = MonoSingleton<SettingsManager>.Instance.GetSettingsOfCategory(category);
		List<GameObject> categoryItems = new List<GameObject>();
		for (int i = 0; i < settingsOfCategory.Count; i++)
		{
			GameObject settingItem = null;
			if (settingsOfCategory[i].Type == Setting.SettingType.TOGGLE)
			{
				settingItem = UnityEngine.Object.Instantiate<GameObject>(this.togglePrefab);
			}
			if (settingsOfCategory[i].Type == Setting.SettingType.SLIDER)
			{
				settingItem = UnityEngine.Object.Instantiate<GameObject>(this.sliderPrefab);
			}
			if (settingsOfCategory[i].Type == Setting.SettingType.SELECTION)
			{
				settingItem = UnityEngine.Object.Instantiate<GameObject>(this.selectionPrefab);
			}
			// Passing false keeps the prefab's local layout values instead of preserving its world
			// position.
			settingItem.transform.SetParent(this.contentRoot, false);
			settingItem.GetComponent<SettingsItemController>().InitItem(settingsOfCategory[i]);
			categoryItems.Add(settingItem);
			// Tracked individually as well as through the container so ClearSettingsItems destroys
			// each one.
			this.clearItems.Add(settingItem);
		}
		GameObject categoryContainer = UnityEngine.Object.Instantiate<GameObject>(this.categoryContainerPrefab);
		categoryContainer.transform.SetParent(this.contentRoot, false);
		categoryContainer.GetComponent<SlotContainer>().SetContent(category, categoryItems);
		this.clearItems.Add(categoryContainer);
	}

	public GameObject categoryContainerPrefab;

	public Transform contentRoot;

	public GameObject togglePrefab;

	public GameObject sliderPrefab;

	public GameObject selectionPrefab;

	public List<string> categories = new List<string>();

	/// <summary>
	/// Holds every item and container spawned since the last clear.
	/// </summary>
	private List<GameObject> clearItems = new List<GameObject>();
}
