using UnityEngine;

/// <summary>
/// Shows the chest slots under the menus whose state asks for them.
/// </summary>
public class ChestDisplayController : MonoSingleton<ChestDisplayController>
{
    public GameObject displayRoot;

    public override bool DontDestroy()
    {
        return false;
    }

    public void OpenChestDisplay()
    {
        displayRoot.SetActive(true);
    }

    public void CloseChestDisplay()
    {
        displayRoot.SetActive(false);
    }
}
