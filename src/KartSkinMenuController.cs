/*
 * Skin menu for the kart that the garage's KartSelector is showing. On enable it shows the kart
 * and skin names and builds one button per skin. Previous and next step the selector's skin and
 * refresh the names. Select saves the chosen skin ID in PlayerPrefs under the kart ID. If that
 * kart is the one saved in user data, it also rewrites the user's "KART" entry with the new skin
 * and the current upgrade levels.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class KartSkinMenuController : MonoBehaviour
{
    public TextMeshProUGUI kartName;
    public TextMeshProUGUI skinName;
    public Transform buttonRoot;
    public GameObject skinButtonPrefab;

    public void OnPreviousButton()
    {
        MonoSingleton<GarageController>.Instance.kartSelector.OnPreviousSkin();
        this.UpdateNames();
    }

    public void OnNextButton()
    {
        MonoSingleton<GarageController>.Instance.kartSelector.OnNextSkin();
        this.UpdateNames();
    }

    private void OnEnable()
    {
        UpdateNames();
        CreateButtons();
    }



    public void UpdateNames()
    {
        KartDef kart = MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentKart();
        int kartSkin = MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentSkin();

        this.kartName.text = kart.friendlyName.ToUpper();
        // The selector clamps its skin index into the kart's skin list, so this lookup stays in
        // range.
        this.skinName.text = kart.kartSkins[kartSkin].friendlyName.ToUpper();
    }

    void CreateButtons()
    {

        // Buttons from an earlier opening are removed so that reopening does not duplicate them.
        List<GameObject> trash = new List<GameObject>();
        for (int i = 0; i < buttonRoot.childCount; i++)
        {
            trash.Add(buttonRoot.GetChild(i).gameObject);
        }

        for (int i = 0; i < trash.Count; i++)
        {
            Destroy(trash[i]);
        }

        KartDef kart = MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentKart();

        for (int i = 0; i < kart.kartSkins.Count; i++)
        {
            GameObject skinButton = Instantiate(this.skinButtonPrefab, buttonRoot);

            // Each button gets its skin's color and index. The listener added below only refreshes
            // the names.
            skinButton.GetComponent<SkinButtonHelper>().Set(kart.kartSkins[i].color, i);

            skinButton.GetComponent<AnimatedButton>().onClick.AddListener(delegate { UpdateNames(); });
        }
    }

    public void OnSelectButton()
    {
        KartDef kart = MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentKart();
        int currentKartSkin = MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentSkin();

        PlayerPrefs.SetString(kart.kartID, kart.GetSkinID(currentKartSkin));
        // Written now, and KartSelector.UpdateKart reads this value back when it shows the kart.
        PlayerPrefs.Save();

        if (kart.kartID == PlayerDataHelper.LoadKartID(User.Me.UserData.GetValue<Newtonsoft.Json.Linq.JObject>("KART")))
        {
            // Four upgrade slots, 0 to 3, are copied so that the rewritten kart entry keeps the
            // current levels.
            int[] upgradeLevels = new int[4];

            for (int j = 0; j < 4; j++)
            {
                int level = User.Me.GetUpgradeLevel(kart.kartID, j);

                upgradeLevels[j] = level;
            }
            User.Me.ChangeUserData("KART", PlayerDataHelper.GetKartJson(kart.kartID, kart.GetSkinID(currentKartSkin), upgradeLevels));
        }
        MenuStateController.Instance.BackInHierarchy();
    }

}
