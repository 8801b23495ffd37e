using UnityEngine;

/// <summary>
/// The garage scene in the menu: the kart root with the browsed kart, its selector and shadow.
/// Shown under the menu states that ask for it.
/// </summary>
public class GarageController : MonoSingleton<GarageController>
{
    public GameObject garageRoot;
    public Camera garageCamera;
    public Transform kartRoot;
    public KartSelector kartSelector;
    public GarageShadowProjector shadowProjector;

    public override bool DontDestroy()
    {
        return false;
    }

    /// <summary>
    /// Reopening the garage drops a kart that was browsed but not selected.
    /// </summary>
    public void OpenGarage()
    {
        garageRoot.SetActive(true);
        if (garageCamera != null)
        {
            garageCamera.enabled = true;
        }
        kartSelector.ResetToSelected();
    }

    public void CloseGarage()
    {
        garageRoot.SetActive(false);
        if (garageCamera != null)
        {
            garageCamera.enabled = false;
        }
    }
}
