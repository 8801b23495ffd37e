/*
 * Fills a purchase popup from a shop item's visual definition with the item icon, the price text
 * and the cost icon, and shows a reward row only when the first reward has type CURRENCY.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class PurchasePopupHelper : MonoBehaviour
{
    public Image icon;
    public GameObject rewardRoot;
    public TextMeshProUGUI reward;
    public Image rewardIcon;
    public TextMeshProUGUI price;
    public Image priceIcon;

    public void SetData(ShopController.ShopItemVisualDef visuals)
    {
        icon.sprite = visuals.itemSprite;

        price.text = visuals.priceAmount;
        priceIcon.sprite = visuals.costSprite;
    
        // Only the first reward is checked, and an empty list or any other type hides the reward
        // row.
        if(visuals.rewards.Count > 0 && visuals.rewards[0].type == "CURRENCY")
        {
            rewardIcon.sprite = CurrencyManager.Instance.GetCurrencyDef(visuals.rewards[0]).currencyIcon;
            // The reward's min value is shown as the amount.
            reward.text = visuals.rewards[0].min.ToString();
            NetUtils.SetActiveFast(rewardRoot, true);
        }
        else
        {
            NetUtils.SetActiveFast(rewardRoot, false);

        }
    }
}
