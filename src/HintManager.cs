using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the hints that the loading screen shows, one picked at random each time.
/// </summary>
public class HintManager : MonoSingleton<HintManager>
{
    [Serializable]
    public class Hint
    {
        public string descriptionText = "";
    }

    public List<Hint> hints = new List<Hint>();

    public Hint GetRandomHint()
    {
        if (hints.Count == 0)
        {
            return new Hint();
        }
        return hints[UnityEngine.Random.Range(0, hints.Count)];
    }
}
