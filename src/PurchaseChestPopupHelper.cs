/*
 * Fills the chest purchase popup with the chest's icon, price and a list of what the chest can
 * drop. The chest type comes from the first reward in the shop item's visuals and is looked up by
 * Name in the ChestTypes array of the shared data. Its Drops are merged into visuals.chestRewards,
 * which is cleared and rebuilt on each call, and one reward row is instantiated per merged entry
 * once the old rows are destroyed.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using static ShopController;
using static ShopController.ShopItemVisualDef;

public class PurchaseChestPopupHelper : MonoBehaviour
{
    public Image icon;
    public GameObject rewardPrefab;
    public Transform rewardRoot;
    public TextMeshProUGUI price;
    public Image priceIcon;

    public void SetData(ShopController.ShopItemVisualDef visuals)
    {
        icon.sprite = visuals.itemSprite;
        price.text = visuals.priceAmount;
        priceIcon.sprite = visuals.costSprite;
        // Old rows go before the lookup, so a chest type that is not found leaves the list empty.
        ClearItems();

        var chestTypeName = visuals.rewards[0].typeInfo; //**** this get checktype from editorObject. IF not multiple types or bundles in same box, this will work/
        var chestTypesArray = MonoSingleton<Shared>.Instance.Data.GetValue<JArray>("ChestTypes");

        JObject chestSpecs = null;
        // The first entry with a matching Name wins; each entry is cast to JObject by the foreach.
        foreach (JObject chestType in chestTypesArray)
        {
            if (chestType.GetValue<string>("Name") == chestTypeName)
            {
                chestSpecs = chestType;
                break;
            }
        }

        // On a miss, chestRewards keeps its previous contents and no rows are built.
        if (chestSpecs == null)
        {
            Debug.LogError("chest specs not found" + chestTypeName + "itemID: " + visuals.itemID);
            return;
        }
        visuals.chestRewards.Clear();
        foreach (JToken token in chestSpecs.GetValue<JArray>("Drops"))
        {
            // Each entry of Drops is itself an array, and only its first element is read.
            JObject drop = (JObject)(token as JArray)[0];
            ShopReward dropReward = new ShopReward();
            string type = drop.GetValue<string>("type");
            string typeInfo = drop.GetValue<string>("typeInfo");
            bool visualItemFound = false;

            // Currency drops merge by typeInfo and drops without typeInfo merge by type; on a
            // match the drop's min and max are added to dropReward taken from that entry and no
            // new entry is added. Example: two CURRENCY drops with the same typeInfo, 10–20 and
            // 5–15, give one row of 15–35.
            for (int i = 0; i < visuals.chestRewards.Count; i++)
            {
                if (type == "CURRENCY" && typeInfo == visuals.chestRewards[i].typeInfo)
                {
                    dropReward = visuals.chestRewards[i];
                    dropReward.min += drop.GetValue<int>("min"); 
                    dropReward.max += drop.GetValue<int>("max");
                    visualItemFound = true;
                }
                else if (string.IsNullOrEmpty(typeInfo) && type == visuals.chestRewards[i].type)
                {
                    dropReward = visuals.chestRewards[i];
                    dropReward.min += drop.GetValue<int>("min");
                    dropReward.max += drop.GetValue<int>("max");
                    visualItemFound = true;

                }
            }
            // A drop with no match starts a new entry carrying its own range, type and typeInfo.
            if (!visualItemFound)
            {
                dropReward.min = drop.GetValue<int>("min");
                dropReward.max = drop.GetValue<int>("max");
                dropReward.type = type;
                dropReward.typeInfo = typeInfo;  //**** same here as above
                visuals.chestRewards.Add(dropReward);
            }
        }

        for (int i = 0; i < visuals.chestRewards.Count; i++)
        {
            Instantiate(rewardPrefab, rewardRoot).GetComponent<RewardHelper>().SetReward(visuals.chestRewards[i]);
        }
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, so old rows stay children of rewardRoot until
    /// then, alongside the new rows built in the same call.
    /// </summary>
    private void ClearItems()
    {
        List<GameObject> toClear = new List<GameObject>();
        for (int i = 0; i < rewardRoot.childCount; i++)
        {
            toClear.Add(rewardRoot.GetChild(i).gameObject);
        }
        for (int i = 0; i < toClear.Count; i++)
        {
            Destroy(toClear[i]);
        }
    }
}
