/*
 * A persistent singleton that holds the currency definitions and matches shop rewards to them. A
 * reward of type CURRENCY names its currency in typeInfo. Any other type is compared with the
 * currency IDs directly. If nothing matches, an error is logged and the first definition is
 * returned, which needs a non-empty list.
 */
using System.Collections.Generic;
using VallaNex;

public class CurrencyManager : MonoSingleton<CurrencyManager>
{
    public List<CurrencyDef> currencies = new List<CurrencyDef>();

    //Because this is a core singleton
    public virtual bool DontDestroy()
    {
        return true;
    }

    public CurrencyDef GetCurrencyDef(ShopController.ShopItemVisualDef.ShopReward reward)
    {
        for (int i = 0; i < currencies.Count; i++)
        {
            if (reward.type == "CURRENCY")
            {
                if (currencies[i].currencyID == reward.typeInfo)
                {
                    return currencies[i];
                }
            }
            else
            {
                if (currencies[i].currencyID == reward.type)
                {
                    return currencies[i];
                }
            }
        }

        // A fallback default
        UnityEngine.Debug.LogError("default currency fallback");
        return currencies[0];
    }

    public string GetRewardValueString(ShopController.ShopItemVisualDef.ShopReward reward)
    {
        if (reward.min != reward.max)
        {
            // A range prints as min-max, so 5 and 10 give "5-10". Equal bounds print a single
            // number.
            return reward.min.ToString() + "-" + reward.max.ToString();
        }
        return reward.min.ToString();
    }
}
