/*
 * Fills one leaderboard row. For a highscore it shows the position, name, formatted time and
 * comma-separated lap times from the metadata. For a user and position it shows the skill rating
 * and hides the laps field.
 */
using System.Linq;
using TMPro;
using UnityEngine;

public class LeaderboardItem : MonoBehaviour
{
    public TextMeshProUGUI position;
    public TextMeshProUGUI name;
    public TextMeshProUGUI time;
    public TextMeshProUGUI laps;

    public void SetInfo(HighscoreItem data)
    {
        laps.gameObject.SetActive(true);

        this.position.text = data.Position + ". ";
        this.name.text = data.User.Username;
        this.time.text = NetUtils.HumanTime(data.Score);
        // Lap times are read from "Metadata" then "LapTimes" in the parsed metadata. When the
        // metadata is empty, the laps text is left blank.
        this.laps.text = string.IsNullOrEmpty(data.Metadata)
            ? ""
            : string.Join(", ", data.MetadataJson.GetValue<Newtonsoft.Json.Linq.JObject>("Metadata").GetValue<Newtonsoft.Json.Linq.JArray>("LapTimes").Select(lapTime => lapTime.ToString()).ToArray());
    }

    public void SetInfo(User user, int position)
    {
        this.position.text = position + ". ";
        this.name.text = user.Username;
        this.time.text = user.SkillRating.ToString();
        laps.gameObject.SetActive(false);
    }
}
