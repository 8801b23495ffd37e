/*
 * Shows a shooter's name and the icon of the weapon that WeaponManager finds by its ID.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
public class UIHitHelper : MonoBehaviour
{
    public TextMeshProUGUI name;
    public Image icon;
    public void SetData(string shooter, string weaponID)
    {
        icon.sprite = WeaponManager.Instance.GetWeaponWithID(weaponID).weaponIcon;
        name.text = shooter;
    }
}
