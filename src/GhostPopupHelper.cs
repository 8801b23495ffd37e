/*
 * Button handlers for a popup showing one leaderboard entry, letting the player watch its ghost,
 * race against it or open its owner's profile. Every handler reads the stored entry, so SetData
 * must run first. Watch and Race both fetch the entry's metadata, read the track name from its
 * nested Metadata object and act only when LevelManager knows that track. Watch loads the track
 * straight into ghost mode behind a loading popup, while Race hands the entry to GameManager and
 * sends the player through the garage menu.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;
using static VallaNex.ActionExtensions;

public class GhostPopupHelper : MonoBehaviour
{
    private HighscoreItem leaderboardData;

    public void SetData(HighscoreItem data)
    {
        leaderboardData = data;
    }

    public void OnWatchButton()
    {
        
        MonoSingleton<PopupManager>.Instance.OpenPopup("GhostPopup", popup =>
        {
            popup.SetHeader("Loading");
            popup.SetContentText("Loading ghost from server");
        });
        // Only a successful fetch goes on; a failure replaces the loading popup with an error
        // popup the player must dismiss.
        leaderboardData.GetMetadata(success =>
        {
            if (success)
            {
                Debug.Log("Ghost data loaded: " + leaderboardData.MetadataJson.ToString(Formatting.None));
                string trackName = leaderboardData.MetadataJson.GetValue<JObject>("Metadata").GetValue<string>("TrackName");
                // An unknown track skips the load, yet the loading popup is still closed below.
                if (MonoSingleton<LevelManager>.Instance.GetLevel(trackName) != null)
                {
                    MenuStateController.nextStart = "TIME_TRIAL";
                    GameManager.timeTrialData = leaderboardData;
                    MonoSingleton<LevelManager>.Instance.Load(
                      trackName, GameType.GHOST);
                }
                MonoSingleton<PopupManager>.Instance.ClosePopup();
            }
            else
            {
                MonoSingleton<PopupManager>.Instance.ErrorPopup("Ghost load failed", "Error");
            }
        });
    }

    public void OnRaceButton()
    {
        leaderboardData.GetMetadata(success =>
        {
            if (!success)
            {
                Debug.LogError("ghost GetMetadata error");
                return;
            }
            string trackName = leaderboardData.MetadataJson.GetValue<JObject>("Metadata").GetValue<string>("TrackName");
            TrackDef level = MonoSingleton<LevelManager>.Instance.GetLevel(trackName);
            if (level != null)
            {
                GameManager.timeTrialData = leaderboardData;
                MonoSingleton<LevelManager>.Instance.SelectLevel(level);
            }
        });

        // These run right after GetMetadata is called, without waiting for its callback, so the
        // garage opens even when the fetch fails or the track is unknown.
        MonoSingleton<PopupManager>.Instance.ClosePopup();
        MenuStateController.Instance.SetGarageForward("START_TIME_TRIAL");
        MenuStateController.Instance.OpenMenu("GARAGE");
    }

    public void OnProfileButton()
    {

        MonoSingleton<PopupManager>.Instance.WaitingPopup("Loading profile...", "Waiting for server");
        // A null user means the fetch failed; the waiting popup is then swapped for an error popup
        // rather than closed.
        leaderboardData.User.FetchUserData(user =>
        {
            if (user != null)
            {
                ProfileMenuController.SetUser(user);
                MonoSingleton<PopupManager>.Instance.ClosePopup();
            }
            else
            {
                MonoSingleton<PopupManager>.Instance.ErrorPopup("Failed to load profile data", "Server error");
            }
        });
    }
}
