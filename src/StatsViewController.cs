using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a kart's upgrade level per part (KartUpgradeType order) as bars and numbers.
/// </summary>
public class StatsViewController : MonoBehaviour
{
    public List<Image> statBars = new List<Image>();
    public List<TextMeshProUGUI> statTexts = new List<TextMeshProUGUI>();

    /// <summary>
    /// With garageKart the kart browsed in the garage is shown, else the selected kart.
    /// </summary>
    public void UpdateData(bool garageKart)
    {
        KartDef kart = garageKart ? MonoSingleton<GarageController>.Instance.kartSelector.GetCurrentKart() : MonoSingleton<KartManager>.Instance.GetSelectedKart();
        for (int i = 0; i < statBars.Count; i++)
        {
            int level = User.Me.GetUpgradeLevel(kart.kartID, i);
            statBars[i].fillAmount = (float)level / kart.maxUpgradeLevel;
            statTexts[i].text = level + "/" + kart.maxUpgradeLevel;
        }
    }
}
