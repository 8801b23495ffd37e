using TMPro;
using UnityEngine;
using VallaNex;

/// <summary>
/// The chest opening screen over the menu. A claim names its chest with PrepareChest, then
/// OnOpenChest shows it.
/// </summary>
public class ChestOpenMenuController : MonoSingleton<ChestOpenMenuController>
{
    /// <summary>
    /// Static, so the chest can be named before this screen is reached.
    /// </summary>
    public static string preparedChest = "";

    public GameObject chestRoot;
    public TextMeshProUGUI chestName;

    public override bool DontDestroy()
    {
        return false;
    }

    public override void OnAwake()
    {
        chestRoot.SetActive(false);
    }

    public static void PrepareChest(string chestType)
    {
        preparedChest = chestType;
        Debug.Log("chest prepared: " + chestType);
    }

    public void OnOpenChest()
    {
        Debug.Log("open chest: " + preparedChest);
        chestName.text = preparedChest.ToUpper();
        chestRoot.SetActive(true);
        gameObject.GetActionHandler().ClearActions()
            .ScaleTo(chestRoot, Vector3.one * 0.5f, Vector3.one, 0.3f, Easing.EasingType.SINE_OUT);
    }

    public void OnCloseChest()
    {
        chestRoot.SetActive(false);
    }
}
