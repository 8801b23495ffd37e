/*
 * Shows an upgrade's name, its count out of the maximum, and its cost, which is left blank once
 * the maximum is reached.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UpgradeItemController : MonoBehaviour
{
    public TextMeshProUGUI header, count, cost;
    public void SetData(string header, int count, int maxCount, int currentCost)
    {
        bool maxed = count >= maxCount;
        this.header.text = header;
        this.count.text = count + "/" + maxCount;
        cost.text = !maxed ? currentCost.ToString() : "";
    }
}
