using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The shop's items. A pressed item opens its purchase popup; purchases are not served, so
/// nothing here buys.
/// </summary>
public class ShopController : MonoBehaviour
{
    [Serializable]
    public class ShopItemVisualDef
    {
        [Serializable]
        public class ShopReward
        {
            public string type = "";
            public string typeInfo = "";
            public int min;
            public int max;
        }

        public string itemID = "";
        public Sprite itemSprite;
        public Sprite costSprite;
        public string priceAmount = "";
        public List<ShopReward> rewards = new List<ShopReward>();

        /// <summary>
        /// Filled from the chest's drop table when its popup opens.
        /// </summary>
        [HideInInspector]
        public List<ShopReward> chestRewards = new List<ShopReward>();
    }

    public List<ShopItemVisualDef> shopItems = new List<ShopItemVisualDef>();

    public void OnItemButton(int index)
    {
        ShopItemVisualDef item = shopItems[index];
        if (item.rewards.Count > 0 && item.rewards[0].type == "CHEST")
        {
            MonoSingleton<PopupManager>.Instance.OpenPopup("PurchaseChestPopup", popup => popup.GetComponent<PurchaseChestPopupHelper>().SetData(item));
        }
        else
        {
            MonoSingleton<PopupManager>.Instance.OpenPopup("PurchasePopup", popup => popup.GetComponent<PurchasePopupHelper>().SetData(item));
        }
    }
}
