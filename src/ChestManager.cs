using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The chest pictures by chest ID and by where they show (e.g. "career"); a chest with no picture
/// of its own gets the first one of that place.
/// </summary>
public class ChestManager : MonoSingleton<ChestManager>
{
    [Serializable]
    public class ChestSprite
    {
        public string chestID;
        public string category;
        public Sprite sprite;
    }

    public List<ChestSprite> chestSprites = new List<ChestSprite>();

    public Sprite GetChestSprite(string chestID, string category)
    {
        ChestSprite found = chestSprites.Find(c => c.category == category && c.chestID == chestID)
            ?? chestSprites.Find(c => c.category == category);
        return found != null ? found.sprite : null;
    }
}
