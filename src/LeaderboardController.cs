/*
 * Loads a leaderboard from the backend into an infinite scroll list in pages of count entries. The
 * type field chooses between track highscores and skill ratings. UpdateScores resets paging and
 * requests the first page. LeaderboardEndReached asks for the next page when the list reaches its
 * last item, unless a request is in flight or a short page has already been received. Each request
 * takes a new number from requests, and a callback whose number is no longer the latest is
 * dropped. country and filter are static, so all instances share them.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

public class LeaderboardController : MonoBehaviour
{
    public TextMeshProUGUI highscores;
    public LeaderboardType type;
    public LeaderboardContent leaderboardList;

    private List<HighscoreItem> leaderboardData = new List<HighscoreItem>();

    /// <summary>
    /// Offset of the next page to request, advanced by the number of rows received.
    /// </summary>
    private int start;
    private int count = 100;

    /// <summary>
    /// The highscore board only reloads when the selected track differs from this ID.
    /// </summary>
    private string currentLeaderboardID = "";

    /// <summary>
    /// The skill rating board loads only on its first enable.
    /// </summary>
    private bool skillInit;
    private bool requesting;
    private bool reachedEnd;
    private int requests;

    private static string country = "";
    private static string filter = "";

    private void Awake()
    {
        leaderboardList.LastItemReached += LeaderboardEndReached;
    }

    private void OnDestroy()
    {
        leaderboardList.LastItemReached -= LeaderboardEndReached;
    }

    public void OnEnable()
    {
        if (type == LeaderboardType.HIGHSCORE)
        {
            string trackID = MonoSingleton<LevelManager>.Instance.SelectedLevel.trackID;

            if (currentLeaderboardID != trackID)
            {
                currentLeaderboardID = trackID;
                UpdateScores();
            }
        }
        else if (type == LeaderboardType.SKILL_RATING && !skillInit)
        {
            skillInit = true;
            UpdateScores();
        }
    }

    private void UpdateScores()
    {
        this.highscores.text = "Loading...";
        // Rows and paging are reset, and clearing requesting lets the first page be sent.
        leaderboardData.Clear();
        start = 0;
        requesting = false;
        reachedEnd = false;

        if (type == LeaderboardType.HIGHSCORE)
            RequestHighScores(true);
        else if (type == LeaderboardType.SKILL_RATING)
            RequestSkillRatings(true);
    }

    public void OnGlobal()
    {
        country = "";
        UpdateScores();
    }

    public void OnLocal()
    {
        country = User.Me.Country;
        UpdateScores();
    }

    public void OnFriends()
    {

    }

    private void LeaderboardEndReached()
    {
        // Prevents overlapping page requests and requests past the last page.
        if (requesting || reachedEnd)
            return;

        if (type == LeaderboardType.SKILL_RATING)
            RequestSkillRatings(false);
        else if (type == LeaderboardType.HIGHSCORE)
            RequestHighScores(false);
    }

    private void RequestSkillRatings(bool resetContainers)
    {
        requesting = true;
        // Incrementing here makes any request still in flight stale.
        int request = ++requests;

        MonoSingleton<Backend>.Instance.ListRanks(country, start, count, req =>
        {
            // A reload since this request was sent makes its answer stale.
            if (request != requests)
                return;
            this.highscores.text = "";

            if (req.IsSuccess)
            {
                // Positions are 1-based and start from the server's offset. For example, a start
                // of 100 numbers the first row 101.
                int position = req.ResponseJsonObject.GetValue<int>("start") + 1;
                int received = 0;

                foreach (JObject score in req.ResponseJsonObject.GetValue<JArray>("scores"))
                {
                    received++;

                    User user = score.ToObject<User>();

                    HighscoreItem item = new HighscoreItem();
                    // A score of -1 marks a skill rating row, and LeaderboardItemContainer checks
                    // for a negative score.
                    item.Score = -1;
                    item.User = user;
                    item.Position = position++;

                    leaderboardData.Add(item);
                }

                // resetContainers is true only for the first page after a reload.
                leaderboardList.UpdateData(leaderboardData, resetContainers);

                start += received;
                // On failure, requesting stays set, so no further page is requested until
                // UpdateScores runs again.
                requesting = false;

                // A short page ends paging. For example, receiving 37 rows when 100 were asked for
                // means no more requests.
                if (received < count)
                    reachedEnd = true;
            }
        });
    }

    private void RequestHighScores(bool resetContainers)
    {
        requesting = true;
        int request = ++requests;

        MonoSingleton<Backend>.Instance.ListHighscores(currentLeaderboardID, filter, country, start, count, req =>
        {
            if (request != requests)
                return;
            this.highscores.text = "";

            if (req.IsSuccess)
            {
                int position = req.ResponseJsonObject.GetValue<int>("start") + 1;
                int received = 0;

                foreach (JObject score in req.ResponseJsonObject.GetValue<JArray>("scores"))
                {
                    received++;

                    HighscoreItem item = score.ToObject<HighscoreItem>();
                    // Position is set here because it is excluded from JSON.
                    item.Position = position++;

                    leaderboardData.Add(item);
                }

                leaderboardList.UpdateData(leaderboardData, resetContainers);

                start += received;
                requesting = false;

                if (received < count)
                    reachedEnd = true;
            }
        });
    }
}
