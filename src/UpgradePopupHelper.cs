/*
 * Fills an upgrade popup with an icon picked by upgrade type, a description and part and coin
 * prices, and forwards the purchase button press to the callback from the latest SetData call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UpgradePopupHelper : MonoBehaviour
{
    public Image icon;
    public TextMeshProUGUI description;
    public TextMeshProUGUI partPrice;
    public TextMeshProUGUI coinPrice;

    public List<Sprite> upgradeSprites = new List<Sprite>();

    public event Action onPurchaseButton;

    public void SetData(KartUpgradeType upgradeType, string descr, int partPrice, int coinPrice, Action purchaseButton)
    {
        // Clearing first keeps only the newest callback, so reusing the popup never fires earlier
        // ones.
        onPurchaseButton = null;
        onPurchaseButton += purchaseButton;
 
        // The order of the icons on the component should match the list on the KartUpgradeType enum
        var index = Mathf.Clamp((int)upgradeType, 0, upgradeSprites.Count - 1);
        icon.sprite = upgradeSprites[index];

        description.text = descr;
        this.partPrice.text = partPrice.ToString();
        this.coinPrice.text = coinPrice.ToString();
    }

    public void OnPurchaseButton()
    {
        // A press does nothing while no callback is set.
        if(onPurchaseButton != null)
        {
            onPurchaseButton();
        }
    }
}
