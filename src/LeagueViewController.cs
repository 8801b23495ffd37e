/*
 * Rebuilds the league list every time the view opens. It clears the old rows, adds one row per
 * league from LeagueManager, then shows the local user's name, skill rating and the league icon
 * for that rating.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class LeagueViewController : MonoBehaviour
{
    public GameObject arenaContentPrefab;
    public Image leagueIcon;
    public TextMeshProUGUI playerName;
    public TextMeshProUGUI rank;
    public RectTransform leagueRoot;

    private void OnEnable()
    {
        // Old rows are cleared first so that reopening does not stack duplicates.
        this.ClearContent();

        List<League> leagues = MonoSingleton<LeagueManager>.Instance.GetLeagues();

        for (int i = 0; i < leagues.Count; i++)
        {
            GameObject leagueItem = Instantiate(this.arenaContentPrefab, this.leagueRoot);
            leagueItem.GetComponent<LeagueItemHelper>().Set(leagues[i].leagueIcon, leagues[i].startRank, leagues[i].friendlyName);
        }

        this.leagueIcon.sprite = MonoSingleton<LeagueManager>.Instance.GetLeagueIcon(User.Me.SkillRating);
        this.playerName.text = User.Me.Username;
        this.rank.text = User.Me.SkillRating.ToString();
    }

    private void ClearContent()
    {
        // Children are collected before being destroyed. Unity destroys them at the end of the
        // frame, so the new rows share the root with the old ones until then.
        List<GameObject> trash = new List<GameObject>();
        for (int i = 0; i < leagueRoot.childCount; i++)
        {
            trash.Add(leagueRoot.GetChild(i).gameObject);
        }

        for (int i = 0; i < trash.Count; i++)
        {
            Destroy(trash[i]);
        }

    }
}
