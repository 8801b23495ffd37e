using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The single race menu: the number of bots and the item drops of the next offline race.
/// </summary>
public class SinglePlayerMenuController : MonoBehaviour
{
    [Serializable]
    public class RaceSettings
    {
        public int botCount = 5;
        public List<ItemDistanceAreaList> itemDrops = new List<ItemDistanceAreaList>();
    }

    /// <summary>
    /// Set once this menu has been shown; GameHelper builds the offline room from it, or from its
    /// own defaults while it is null.
    /// </summary>
    public static RaceSettings settings;

    public RaceSettings raceSettings = new RaceSettings();
    public int maxBots = 7;
    public TextMeshProUGUI botCountText;

    void OnEnable()
    {
        settings = raceSettings;
        UpdateView();
    }

    public void OnMoreBots()
    {
        raceSettings.botCount = Mathf.Min(raceSettings.botCount + 1, maxBots);
        UpdateView();
    }

    public void OnFewerBots()
    {
        raceSettings.botCount = Mathf.Max(raceSettings.botCount - 1, 0);
        UpdateView();
    }

    void UpdateView()
    {
        botCountText.text = raceSettings.botCount.ToString();
    }
}
