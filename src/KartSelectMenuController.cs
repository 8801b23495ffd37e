/*
 * Drives the kart selection menu. The previous and next buttons move the garage's KartSelector,
 * and UpdateMenu then redraws the name, blueprint progress, lock state, level and stats for the
 * kart now shown. Select commits the shown kart through KartSelector.SelectCurrent and goes back
 * up the menu hierarchy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class KartSelectMenuController : MonoBehaviour
{



    public StatsViewController statsView;

    public TextMeshProUGUI kartName;
    public TextMeshProUGUI kartLevel;

    public TextMeshProUGUI blueprintsText;

    public GameObject lockedRoot;

    public GameObject openRoot;

    public GameObject lockIcon;

    public Image blueprintProgressBar;

    private void OnEnable()
    {
        // The menu is refreshed every time it opens, so it always matches the selector's current
        // kart.
        UpdateMenu();
    }
    private void OnDisable()
    {

    }

    public void OnPreviousButton()
    {
        MonoSingleton<GarageController>.Instance.kartSelector.OnPreviousKart();
        // The selector moves first, so the redraw reads the new kart.
        UpdateMenu();
    }

    public void OnNextButton()
    {
        MonoSingleton<GarageController>.Instance.kartSelector.OnNextKart();
        UpdateMenu();
    }

    private void UpdateMenu()
    {
        KartDef kartDef = MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentKart();

        this.kartName.text = kartDef.friendlyName;

        int currentBlueprints = User.Me.GetBlueprintCount(kartDef.kartID);
        int requiredBlueprints = MonoSingleton<Shared>.Instance.GetBlueprintCount(kartDef.kartID);

        Debug.Log("blueprints: " + currentBlueprints);
        Debug.Log("blueprints required: " + requiredBlueprints);

        User.Me.GetParts(kartDef.kartID);

        // A kart is unlocked once the owned blueprints reach the required count. For example, 5 of
        // 5 is unlocked, while 3 of 5 is locked.
        bool kartIsUnlocked = currentBlueprints >= requiredBlueprints;

        this.blueprintsText.text = currentBlueprints.ToString() + "/" + requiredBlueprints.ToString();
        openRoot.SetActive(kartIsUnlocked);
        lockedRoot.SetActive(!kartIsUnlocked);

        NetUtils.SetActiveFast(lockIcon, !kartIsUnlocked);
        // The fill is only set for locked karts and is the fraction owned. For example, 3 of 5
        // gives 0.6.
        if (!kartIsUnlocked)
            blueprintProgressBar.fillAmount = (float)currentBlueprints / (float)requiredBlueprints;

        int level = 0;
        int maxLevel = 0;

        kartDef.GetTotalLevel(out level, out maxLevel);

        // Only the total level is shown.
        this.kartLevel.SetText("LVL " + level);

        statsView.UpdateData(true);
    }

    public void OnSelectButton()
    {
        MonoSingleton<GarageController>.Instance.kartSelector.SelectCurrent();
        MenuStateController.Instance.BackInHierarchy();
    }

}
