/*
 * InitItem must run before any handler, since each handler reads the Setting it stores. Every
 * handler edits that Setting and then goes through OnChanged, which redraws the row and lets
 * SettingsManager announce the change; nothing here writes the value to PlayerPrefs.
 */
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the options screen, a toggle, slider or selection: its controls edit the setting
/// and announce the change.
/// </summary>
public class SettingsItemController : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI valueText;
    public Image sliderFill;
    public GameObject toggleOn;

    private Setting setting;

    public void InitItem(Setting setting)
    {
        this.setting = setting;
        nameText.text = LocalizationManager.GetTranslation(setting.ID);
        UpdateView();
    }

    public void OnToggle()
    {
        setting.ToggleValue = !setting.ToggleValue;
        OnChanged();
    }

    public void OnSliderChanged(float value)
    {
        // Slider values are kept between 0 and 1.
        setting.SliderValue = Mathf.Clamp01(value);
        OnChanged();
    }

    public void OnNextSelection()
    {
        // Wraps forward: with 3 values, selection 2 goes to 0.
        setting.CurrentSelection = (setting.CurrentSelection + 1) % setting.SelectionValues.Count;
        OnChanged();
    }

    public void OnPreviousSelection()
    {
        // Count is added before subtracting one because C#'s % keeps the sign: selection 0 of 3
        // becomes 2, not -1.
        setting.CurrentSelection = (setting.CurrentSelection + setting.SelectionValues.Count - 1) % setting.SelectionValues.Count;
        OnChanged();
    }

    void OnChanged()
    {
        UpdateView();
        MonoSingleton<SettingsManager>.Instance.ChangeSetting(setting);
    }

    void UpdateView()
    {
        if (setting.Type == Setting.SettingType.TOGGLE)
        {
            toggleOn.SetActive(setting.ToggleValue);
        }
        else if (setting.Type == Setting.SettingType.SLIDER)
        {
            sliderFill.fillAmount = setting.SliderValue;
            // For example, 0.456 shows as 46%.
            valueText.text = Mathf.RoundToInt(setting.SliderValue * 100f) + "%";
        }
        else
        {
            // Selection values are localization keys.
            valueText.text = LocalizationManager.GetTranslation(setting.SelectionValues[setting.CurrentSelection]);
        }
    }
}
