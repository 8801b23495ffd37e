using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One reward row: the currency's icon and the amount or range.
/// </summary>
public class RewardHelper : MonoBehaviour
{
    public Image icon;
    public TextMeshProUGUI amount;

    public void SetReward(ShopController.ShopItemVisualDef.ShopReward reward)
    {
        icon.sprite = MonoSingleton<CurrencyManager>.Instance.GetCurrencyDef(reward).currencyIcon;
        amount.text = MonoSingleton<CurrencyManager>.Instance.GetRewardValueString(reward);
    }
}
