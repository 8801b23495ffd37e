/*
 * LoadSettings must run before the getters find anything: it replaces the whole list from the JSON
 * resource, dropping in-memory edits, and then applies the stored overrides. SaveSettingOverloads
 * writes every setting, changed or not, and flushes PlayerPrefs. ChangeSetting only raises
 * OnSettingChanged, so edits reach storage only when the save is called.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The options: defaults from Resources/Settings/Settings.json, overloaded by the player's values
/// kept in PlayerPrefs under "SETTING_" and the setting's ID.
/// </summary>
public class SettingsManager : MonoSingleton<SettingsManager>
{
    public static event Action<string> OnSettingChanged;

    public List<Setting> settings = new List<Setting>();

    private const string prefsPrefix = "SETTING_";

    public void LoadSettings()
    {
        settings = JsonConvert.DeserializeObject<List<Setting>>(Resources.Load<TextAsset>("Settings/Settings").text);
        foreach (Setting s in settings)
        {
            if (!PlayerPrefs.HasKey(prefsPrefix + s.ID))
            {
                continue;
            }
            if (s.Type == Setting.SettingType.TOGGLE)
            {
                // Toggles are stored as 1 or 0 and read back as true for any value above zero.
                s.ToggleValue = PlayerPrefs.GetInt(prefsPrefix + s.ID) > 0;
            }
            else if (s.Type == Setting.SettingType.SLIDER)
            {
                s.SliderValue = PlayerPrefs.GetFloat(prefsPrefix + s.ID);
            }
            else
            {
                // The clamp keeps a stored index inside the selection list even when the JSON now
                // lists fewer values.
                s.CurrentSelection = Mathf.Clamp(PlayerPrefs.GetInt(prefsPrefix + s.ID), 0, s.SelectionValues.Count - 1);
            }
        }
        Debug.Log("settings loaded: " + settings.Count);
    }

    public void SaveSettingOverloads()
    {
        foreach (Setting s in settings)
        {
            if (s.Type == Setting.SettingType.TOGGLE)
            {
                PlayerPrefs.SetInt(prefsPrefix + s.ID, s.ToggleValue ? 1 : 0);
            }
            else if (s.Type == Setting.SettingType.SLIDER)
            {
                PlayerPrefs.SetFloat(prefsPrefix + s.ID, s.SliderValue);
            }
            else
            {
                PlayerPrefs.SetInt(prefsPrefix + s.ID, s.CurrentSelection);
            }
        }
        // Flushes PlayerPrefs to storage.
        PlayerPrefs.Save();
    }

    public Setting GetSetting(string id)
    {
        // Returns null when no setting has the ID.
        return settings.Find(s => s.ID == id);
    }

    public List<Setting> GetSettingsOfCategory(string category)
    {
        return settings.FindAll(s => s.Category == category);
    }

    /// <summary>
    /// Called after a setting's value was edited, so its listeners apply it.
    /// </summary>
    public void ChangeSetting(Setting setting)
    {
        // With no subscribers the event is null, so it is checked before it is raised.
        if (OnSettingChanged != null)
        {
            OnSettingChanged(setting.ID);
        }
    }
}
