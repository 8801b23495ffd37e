/*
 * Infinite scroll row for a HighscoreItem. SetData draws the row and keeps the item so the click
 * handlers can use it. OnClick opens the ghost popup for the row's entry. OnClickTopPlayer shows a
 * waiting popup and fetches the row user's profile, then either passes it to ProfileMenuController
 * and closes the popup, or shows an error.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardItemContainer : InfiniteScrollContainer<HighscoreItem>
{
    public TextMeshProUGUI position;
    public TextMeshProUGUI name;
    public TextMeshProUGUI time;
    public TextMeshProUGUI laps;


    /// <summary>
    /// The item last given to SetData. It is null before then, so clicks do nothing.
    /// </summary>
    HighscoreItem data;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }



    public override void SetData(HighscoreItem data)
    {
        this.data = data;

        this.name.text = data.User.Username;
        this.position.text = data.Position + ". ";

        // A negative score marks a skill rating row, which shows the rating and hides the laps
        // field.
        if (data.Score < 0)
        {
            this.laps.gameObject.SetActive(false);
            this.time.text = data.User.SkillRating.ToString();
            return;
        }

        // Turned back on because an earlier skill row on this same container may have hidden it.
        this.laps.gameObject.SetActive(true);
        this.time.text = NetUtils.HumanTime(data.Score);
        this.laps.text = string.IsNullOrEmpty(data.Metadata)
            ? ""
            : string.Join(", ", data.MetadataJson.GetValue<Newtonsoft.Json.Linq.JObject>("Metadata").GetValue<Newtonsoft.Json.Linq.JArray>("LapTimes").Select(time => time.ToString()).ToArray());
    }

    public void OnClick()
    {
        if (data != null)
        {
            // The popup is configured in the callback, once it has opened.
            MonoSingleton<PopupManager>.Instance.OpenPopup("GhostPopup", popup =>
            {
                popup.SetHeader("Ghost");
                popup.SetContentText("Watch or race against the ghost?");
                popup.GetComponent<GhostPopupHelper>().SetData(data);
            });
        }
    }

    public void OnClickTopPlayer()
    {
        if (data != null)
        {
            MonoSingleton<PopupManager>.Instance.WaitingPopup("Loading profile...", "Waiting for server", null);
            data.User.FetchUserData(user =>
            {
                // A null user means the fetch failed.
                if (user != null)
                {
                    ProfileMenuController.SetUser(user);
                    MonoSingleton<PopupManager>.Instance.ClosePopup();
                }
                else
                {
                    MonoSingleton<PopupManager>.Instance.ErrorPopup("Failed to load profile data", "Server error", null);
                }
            });
        }
    }

}
