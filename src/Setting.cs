using System;
using System.Collections.Generic;

/// <summary>
/// One option of the options screen, by ID and category; Type says which value it uses.
/// </summary>
[Serializable]
public class Setting
{
    public enum SettingType
    {
        TOGGLE,
        SLIDER,
        SELECTION
    }

    public string ID = "";
    public string Category = "";
    public SettingType Type;
    public bool ToggleValue;
    public float SliderValue;
    public List<string> SelectionValues = new List<string>();
    public int CurrentSelection;
}
