/*
 * Shows the profile of the user chosen through SetUser, or of the local user when none was chosen.
 * The choice sits in a static field so it outlives the menu object, and the instance that was
 * enabled last is the one that gets refreshed.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The PROFILE menu state: a user's name, skill rating, league and a row per entry of their
/// PlayerStats. SetUser picks the user and opens it.
/// </summary>
public class ProfileMenuController : MonoBehaviour
{
    public ProfileItem profileItem;
    public Image leagueIcon;
    public RectTransform statRoot;
    public GameObject statPrefab;

    private static User shownUser;
    private static ProfileMenuController current;

    public static void SetUser(User user)
    {
        shownUser = user;
        // An instance that is already enabled gets no new OnEnable, so it is refilled here;
        // otherwise opening the menu enables it and OnEnable fills it.
        if (current != null && current.isActiveAndEnabled)
        {
            current.Fill();
        }
        MenuStateController.Instance.OpenMenu("PROFILE");
    }

    void OnEnable()
    {
        current = this;
        Fill();
    }

    void Fill()
    {
        User user = shownUser ?? User.Me;
        profileItem.MyProfile = user == User.Me;
        profileItem.ShowProfile = user;
        leagueIcon.sprite = MonoSingleton<LeagueManager>.Instance.GetLeagueIcon(user.SkillRating);

        // The old stat rows are collected and destroyed before the new rows are added; Destroy
        // takes effect at the end of the frame.
        List<GameObject> old = new List<GameObject>();
        for (int i = 0; i < statRoot.childCount; i++)
        {
            old.Add(statRoot.GetChild(i).gameObject);
        }
        for (int i = 0; i < old.Count; i++)
        {
            Destroy(old[i]);
        }

        // A user without PlayerStats gets an empty object, so no rows are built.
        JObject stats = user.UserData.GetValue<JObject>("PlayerStats", new JObject());
        foreach (JProperty stat in stats.Properties())
        {
            GameObject row = Instantiate(statPrefab, statRoot);
            row.GetComponent<PlayerStatHelper>().SetData(stat.Name, stat.Value.ToString());
        }
        Debug.Log("Profile of " + user.Username + " with " + stats.Count + " stats");
    }
}
