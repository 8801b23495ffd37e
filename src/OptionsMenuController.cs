using System.Collections.Generic;
using UnityEngine;

public class OptionsMenuController : MonoBehaviour
{
	private void OnEnable()
	{
		// Every enable rebuilds all rows, so old ones are destroyed first or reopening stacks
		// duplicate panels. Destroy is deferred to frame end.
		this.ClearSettingsItems();
		for (int i = 0; i < this.categories.Count; i++)
		{
			this.CreateSettingCategory(this.categories[i]);
		}
	}

	private void OnDisable()
	{
		// Runs on every disable, so any close saves.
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
		List<GameObject> list = new List<GameObject>();
		for (int i = 0; i < settingsOfCategory.Count; i++)
		{
			GameObject gameObject = null;
			if (settingsOfCategory[i].Type == Setting.SettingType.TOGGLE)
			{
				gameObject = UnityEngine.Object.Instantiate<GameObject>(this.togglePrefab);
			}
			if (settingsOfCategory[i].Type == Setting.SettingType.SLIDER)
			{
				gameObject = UnityEngine.Object.Instantiate<GameObject>(this.sliderPrefab);
			}
			if (settingsOfCategory[i].Type == Setting.SettingType.SELECTION)
			{
				gameObject = UnityEngine.Object.Instantiate<GameObject>(this.selectionPrefab);
			}
			// False keeps the prefab's local layout rather than its world position under the new
			// parent.
			gameObject.transform.SetParent(this.contentRoot, false);
			gameObject.GetComponent<SettingsItemController>().InitItem(settingsOfCategory[i]);
			list.Add(gameObject);
			// Rows and containers are both tracked so the next enable removes them.
			this.clearItems.Add(gameObject);
		}
		GameObject gameObject2 = UnityEngine.Object.Instantiate<GameObject>(this.categoryContainerPrefab);
		gameObject2.transform.SetParent(this.contentRoot, false);
		gameObject2.GetComponent<SlotContainer>().SetContent(category, list);
		this.clearItems.Add(gameObject2);
	}

	public GameObject categoryContainerPrefab;

	public Transform contentRoot;

	public GameObject togglePrefab;

	public GameObject sliderPrefab;

	public GameObject selectionPrefab;

	/// <summary>
	/// List order sets panel order.
	/// </summary>
	public List<string> categories = new List<string>();

	private List<GameObject> clearItems = new List<GameObject>();
}
