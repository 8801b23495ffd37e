using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;

/// <summary>
/// A titled panel that holds a category's rows.
/// </summary>
public class SlotContainer : MonoBehaviour
{
    public TextMeshProUGUI header;
    public Transform contentRoot;

    public void SetContent(string title, List<GameObject> items)
    {
        header.text = LocalizationManager.GetTranslation(title);
        foreach (GameObject item in items)
        {
            item.transform.SetParent(contentRoot, false);
        }
    }
}
