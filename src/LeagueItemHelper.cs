/*
 * Shows one league's icon, starting rank and name in a league list row.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class LeagueItemHelper : MonoBehaviour
{
    public Image leagueIcon;
    public TextMeshProUGUI startRank;
    public TextMeshProUGUI leagueName;

    public void Set(Sprite icon, int startRank, string leagueName)
    {
        this.leagueIcon.sprite = icon;
        this.startRank.text = startRank.ToString();
        this.leagueName.text = leagueName;
    }
}
