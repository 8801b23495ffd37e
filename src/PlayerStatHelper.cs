/*
 * Fills one stat row, writing the stat's name and its value into two separate text labels.
 */
using TMPro;
using UnityEngine;

public class PlayerStatHelper : MonoBehaviour
{
    public TextMeshProUGUI statText;
    public TextMeshProUGUI statValueText;

    public void SetData(string stat, string value)
    {
        this.statText.text = stat;
        this.statValueText.text = value;
    }
}
