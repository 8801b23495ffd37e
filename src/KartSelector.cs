/*
 * Keeps the garage's current kart and skin indices and rebuilds the 3D kart under the garage kart
 * root whenever they change. On Start it turns the kart saved in user data into an index, shows
 * that kart and marks it selected in KartManager. Stepping through karts or skins clamps to the
 * lists in KartManager, so stepping past either end stays at that end instead of wrapping.
 * UpdateKart replaces the shown model, restores the skin remembered in PlayerPrefs and registers
 * the model with the shadow projector. UpdateSkin only swaps the texture on the model already
 * shown.
 */
using System.Collections.Generic;
using UnityEngine;



public class KartSelector : MonoBehaviour
{
    public Transform kartRoot;

    public float defaultKartAngle = 0;

    public GameObject kartSkinMenu;

    /// <summary>
    /// Index into KartManager.karts for the kart being shown.
    /// </summary>
    int currentKart = 0;
    /// <summary>
    /// Index into the current kart's kartSkins.
    /// </summary>
    int currentSkin = 0;

    [HideInInspector]
    public GameObject kartObj = null;

    private void Start()
    {
        InitKart();
    }

    private void InitKart()
    {
        // The saved kart ID comes from the user's "KART" data, and KartManager maps it to an
        // index.
        string savedKart = PlayerDataHelper.LoadKartID(User.Me.UserData.GetValue<Newtonsoft.Json.Linq.JObject>("KART"));
        


        currentKart = MonoSingleton<KartManager>.Instance.GetKartIndex(savedKart);

        UpdateKart();
        SelectCurrent();
        if( MonoSingleton<GarageController>.Instance.shadowProjector)
        {
            MonoSingleton<GarageController>.Instance.shadowProjector.SetTransform();
        }
    }

    public void OnPreviousKart()
    {
        // The index is clamped, so with 4 karts, going back from 0 stays at 0 and going forward
        // from 3 stays at 3.
        this.currentKart = Mathf.Clamp(currentKart - 1, 0, MonoSingleton<KartManager>.Instance.karts.Count - 1);
        UpdateKart();
    }

    public void OnNextKart()
    {

        this.currentKart = Mathf.Clamp(currentKart + 1, 0, MonoSingleton<KartManager>.Instance.karts.Count - 1);
        UpdateKart();
    }

    public void OnPreviousSkin()
    {
        this.currentSkin = Mathf.Clamp(currentSkin - 1, 0, MonoSingleton<KartManager>.Instance.karts[currentKart].kartSkins.Count - 1);
        UpdateSkin();
    }

    public void OnNextSkin()
    {
        this.currentSkin = Mathf.Clamp(currentSkin + 1, 0, MonoSingleton<KartManager>.Instance.karts[currentKart].kartSkins.Count - 1);
        UpdateSkin();
    }

    public void SelectSkin(int skinIndex)
    {
        this.currentSkin = Mathf.Clamp(skinIndex, 0, MonoSingleton<KartManager>.Instance.karts[currentKart].kartSkins.Count - 1);
        UpdateSkin();
    }

    void UpdateSkin()
    {
        if (kartObj != null)
        {
            KartDef kart = GetCurrentKart();

            GarageKartController myKart = kartObj.GetComponent<GarageKartController>();

            if (myKart != null)
            {
                // The old texture is unloaded before the new skin texture is assigned.
                Resources.UnloadAsset(myKart.kartModel.material.mainTexture);

                myKart.kartModel.material.mainTexture = kart.GetSkinTexture(currentSkin);
            }
        }
    }

    void UpdateKart()
    {

        // The outgoing kart's texture is unloaded before its object is destroyed below.
        if (kartObj != null)
            Resources.UnloadAsset(kartObj.GetComponent<GarageKartController>().kartModel.material.mainTexture);

        // The root is read from GarageController each time, so it replaces any value set in the
        // inspector.
        kartRoot = MonoSingleton<GarageController>.Instance.kartRoot;
        // Only children that carry a GarageKartController are collected, so other objects under
        // the root stay. They are gathered first so they can be dropped from the shadow targets
        // before being destroyed.
        List<GameObject> trash = new List<GameObject>();
        if (kartRoot == null)
            Debug.LogError("kart root null");
        for (int i = 0; i < kartRoot.childCount; i++)
        {
            if (kartRoot.GetChild(i).GetComponent<GarageKartController>() != null)
            {
                trash.Add(kartRoot.GetChild(i).gameObject);
            }
        }

        if(MonoSingleton<GarageController>.Instance.shadowProjector)
        {
            for (int i = 0; i < trash.Count; i++)
            {
                // Removed from the shadow targets so the projector keeps no reference to a
                // destroyed kart.
                MonoSingleton<GarageController>.Instance.shadowProjector.targets.Remove(trash[i].transform);
            }
        }


        for (int i = 0; i < trash.Count; i++)
        {
            Destroy(trash[i]);
        }

        GameObject kartVisual = MonoSingleton<KartManager>.Instance.GetVisualKartInstance(currentKart);
        kartVisual.transform.SetParent(kartRoot, false);
        // Every kart is shown at a fixed yaw of 250 degrees, centered on the root at unit scale.
        kartVisual.transform.localRotation = Quaternion.Euler(new Vector3(0, 250, 0));
        kartVisual.transform.localPosition = Vector3.zero;
        kartVisual.transform.localScale = Vector3.one;

        int newLayer = LayerMask.NameToLayer("garage");
        Transform[] kartParts;

        // The true argument includes inactive parts, so every part ends up on the "garage" layer.
        kartParts = kartVisual.GetComponentsInChildren<Transform>(true);

        foreach (Transform part in kartParts)
        {
            part.gameObject.layer = newLayer;
        }

        this.kartObj = kartVisual;

        // PlayerPrefs, keyed by kart ID, holds the skin ID chosen in the skin menu. An empty value
        // falls back to the first skin.
        string selectedSkin = PlayerPrefs.GetString(GetCurrentKart().kartID, "");

        if (!string.IsNullOrEmpty(selectedSkin))
            currentSkin = GetCurrentKart().GetSkinIndex(selectedSkin);
        else
            currentSkin = 0;

        UpdateSkin();

        if (MonoSingleton<GarageController>.Instance.shadowProjector)
        {
            MonoSingleton<GarageController>.Instance.shadowProjector.targets.Add(kartVisual.transform);
            // The projector's command buffer is marked dirty after the target list changes.
            MonoSingleton<GarageController>.Instance.shadowProjector.SetCommandBufferDirty();
        }



    }

    public KartDef GetCurrentKart()
    {
        return MonoSingleton<KartManager>.Instance.GetKart(currentKart);
    }

    public int GetCurrentSkin()
    {
        return this.currentSkin;
    }

    public void SelectCurrent()
    {
        // Makes the index being shown the kart selected in KartManager.
        MonoSingleton<KartManager>.Instance.SelectKart(currentKart);
    }

    public void ResetToSelected()
    {

        // While the skin menu is open, the browsed kart is kept. Otherwise it returns to
        // KartManager's selected kart.
        if (!MenuStateController.Instance.IsMenuStateOpen("KART_SKIN_MENU"))
            this.currentKart = MonoSingleton<KartManager>.Instance.GetSelectedKartIndex();

        // The model is only rebuilt while the kart or skin menu is open.
        if (MenuStateController.Instance.IsMenuStateOpen("KART_MENU") || MenuStateController.Instance.IsMenuStateOpen("KART_SKIN_MENU"))
            UpdateKart();
    }

}
