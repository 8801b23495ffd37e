using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Leaderboards, leagues and profiles, in the menu scene of a started game, against the stand-in backend.
// The start and UI helpers here serve CareerTests too.
public class LeaderboardTests : IDisposable
{
    readonly BackendServer server = new BackendServer();

    public LeaderboardTests()
    {
        server.Start();
        StartMenu();
    }

    public void Dispose()
    {
        StandIn.Reset();
        server.Dispose();
    }

    // The start scene logs in and loads the menu scene; the leaderboard's rows open the ghost popup.
    public static void StartMenu()
    {
        StandIn.Reset();
        // Cleared so that a value a previous test set does not steer this start.
        MenuStateController.nextStart = "";
        StartScene.Build();
        var popup = StandIn.Prefab("GhostPopup");
        popup.AddComponent<RectTransform>();
        popup.AddComponent<CanvasGroup>();
        popup.AddComponent<GhostPopupHelper>();
        var controller = popup.AddComponent<PopupController>();
        (controller.header, controller.content) = (Tmp("Header", popup), Tmp("Content", popup));
        StandIn.RegisterResource("Popups/GhostPopup", popup);
        // Waits up to 20 s for login and the menu controller, then runs half a second more so the
        // menu can settle.
        Assert.True(StandIn.RunUntil(() => Backend.Instance.HasLoggedIn && MenuStateController.Instance != null, 20f));
        StandIn.Run(0.5f);
    }

    // A UI object; a prefab's children get their parent before their components, so nothing in the prefab wakes.
    public static T Ui<T>(string name, GameObject parent, bool active = true) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        // The active state is set before parenting, so a child made under an inactive parent never
        // wakes early.
        go.SetActive(active);
        go.transform.SetParent(parent?.transform, false);
        // The RectTransform already exists, so GetComponent is tried first; adding a second one
        // would fail when T is RectTransform.
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    // An inactive object, to be activated once its inspector fields are set.
    public static T Off<T>(string name, GameObject parent = null) where T : Component => Ui<T>(name, parent, false);
    public static TextMeshProUGUI Tmp(string name, GameObject parent) => Ui<TextMeshProUGUI>(name, parent);
    public static GameObject Go(string name, GameObject parent) => Ui<RectTransform>(name, parent).gameObject;

    // A menu state prefab, loaded from Resources/MenuStates/<id>.
    public static GameObject MenuState(string id)
    {
        var state = StandIn.Prefab(id);
        state.AddComponent<RectTransform>();
        state.AddComponent<CanvasGroup>();
        // The item's ID matches the resource name it is registered under.
        state.AddComponent<MenuStateItem>().ID = id;
        StandIn.RegisterResource("MenuStates/" + id, state);
        return state;
    }

    public static bool Opened(string id)
    {
        // The state must be both the current one and open, within 3 s.
        return StandIn.RunUntil(() => MenuStateController.Instance.currentMenuState == id && MenuStateController.Instance.IsMenuStateOpen(id), 3f);
    }

    static PopupController OpenPopup()
    {
        // Gives null when no popup is open; two open popups make SingleOrDefault throw.
        return PopupManager.Instance.popupRoot.GetComponentsInChildren<PopupController>().SingleOrDefault();
    }

    BackendUser AddUser(string name, int rating, string country = "")
    {
        var user = server.Store.Login("device-" + name, "");
        // Login creates the user from a device id, and Change then sets the shown name, rating and
        // country.
        server.Store.Change(user.Id, u => (u.Username, u.SkillRating, u.Country) = (name, rating, country));
        return user;
    }

    void Post(BackendUser user, string track, float time, params float[] laps)
    {
        // The lap times in this metadata fill a row's Laps column.
        var metadata = new JObject { ["Metadata"] = new JObject { ["TrackName"] = track, ["LapTimes"] = new JArray(laps) } };
        server.Store.PostScore(user, track, "", time, metadata.ToString(), out _);
    }

    // The leaderboard screen: its list scrolls down from the top; a view shows two rows of 100.
    static LeaderboardController Leaderboard(LeaderboardType type)
    {
        var board = Off<LeaderboardController>("Leaderboard");
        board.type = type;
        board.highscores = Tmp("Status", board.gameObject);
        var scroll = Ui<ScrollRect>("Scroll", board.gameObject);
        scroll.content = Ui<RectTransform>("Content", scroll.gameObject);
        // With a top-left anchor and pivot, a larger anchoredPosition.y scrolls further down the
        // list.
        scroll.content.anchorMin = scroll.content.pivot = new Vector2(0, 1);
        scroll.content.anchorMax = Vector2.one;
        board.leaderboardList = Ui<LeaderboardContent>("List", board.gameObject);
        board.leaderboardList.scrollRect = scroll;
        var row = board.leaderboardList.itemPrefab = StandIn.Prefab("Row");
        row.AddComponent<RectTransform>();
        var container = row.AddComponent<LeaderboardItemContainer>();
        (container.position, container.name, container.time, container.laps) = (Tmp("Position", row), Tmp("Name", row), Tmp("Time", row), Tmp("Laps", row));
        board.gameObject.SetActive(true);
        return board;
    }

    static LeaderboardItemContainer[] Rows(LeaderboardController board)
    {
        // A larger localPosition.y is nearer the top, so the rows come back in screen order.
        return board.leaderboardList.scrollRect.content.GetComponentsInChildren<LeaderboardItemContainer>().OrderBy(r => -r.transform.localPosition.y).ToArray();
    }

    static string Row(LeaderboardController board, int i)
    {
        var row = Rows(board)[i];
        // A row reads like "1. Bob 1:01.250 20.25, 20.5, 20.5": the position text carries its own
        // "1. ".
        return row.position.text + row.name.text + " " + row.time.text + " " + row.laps.text;
    }

    static void Scroll(LeaderboardController board, float y)
    {
        board.leaderboardList.scrollRect.content.anchoredPosition = new Vector2(0, y);
        // One frame lets the list react to the new scroll position.
        StandIn.Frame();
    }

    [Fact]
    public void LeaderboardShowsRanksTimesAndLapsAndLoadsTheNextPageAtTheEnd()
    {
        Post(AddUser("Ann", 10), "Track01", 62.5f, 20.5f, 21f, 21f);
        Post(AddUser("Bob", 20), "Track01", 61.25f, 20.25f, 20.5f, 20.5f);
        Post(AddUser("Cid", 30), "Track01", 70f, 23.5f, 23.25f, 23.25f);
        // These 100 users have ratings but no times, so they appear on the rating board only.
        for (var i = 0; i < 100; i++)
        {
            AddUser("Racer" + i, 5);
        }

        var times = Leaderboard(LeaderboardType.HIGHSCORE);
        Assert.Equal("Loading...", times.highscores.text);
        Assert.True(StandIn.RunUntil(() => Rows(times).Length == 2, 20f));
        Assert.Equal("1. Bob 1:01.250 20.25, 20.5, 20.5", Row(times, 0));
        Assert.Equal("2. Ann 1:02.500 20.5, 21, 21", Row(times, 1));
        Scroll(times, 300);
        // Scrolled by 300, the second visible row holds rank 3.
        Assert.Equal("3. Cid 1:10.000 23.5, 23.25, 23.25", Row(times, 1));

        var ratings = Leaderboard(LeaderboardType.SKILL_RATING);
        Assert.True(StandIn.RunUntil(() => Rows(ratings).Length == 2, 20f));
        Assert.Equal("1. Cid 30 ", Row(ratings, 0));
        Assert.Equal("2. Bob 20 ", Row(ratings, 1));
        Scroll(ratings, 9900);
        // 104 users (Ann, Bob, Cid, the 100 racers and the player) × 100 per row = 10400;
        // scrolling near the end of the first page loads the rest.
        Assert.True(StandIn.RunUntil(() => ratings.leaderboardList.scrollRect.content.sizeDelta.y == 10400, 20f));
        Scroll(ratings, 10300);
        // The player has a rating of 0, so they are last at 104.
        Assert.Equal("104. " + User.Me.Username + " 0 ", Row(ratings, 1));

        // Clicking a time row opens the ghost popup.
        Rows(times)[1].OnClick();
        Assert.Equal("GHOST", OpenPopup().header.text);
        Assert.Equal("WATCH OR RACE AGAINST THE GHOST?", OpenPopup().content.text);

        // The same rows, reused for ratings, hide the laps they showed.
        times.type = LeaderboardType.SKILL_RATING;
        times.OnGlobal();
        Assert.True(StandIn.RunUntil(() => Rows(times).Length == 2 && Rows(times)[0].time.text == "30", 20f));
        Assert.False(Rows(times)[0].laps.gameObject.activeSelf || Rows(times)[1].laps.gameObject.activeSelf);
    }

    static Sprite Icon(string name)
    {
        // The sprite's name is how the tests tell the league icons apart.
        var sprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
        sprite.name = name;
        return sprite;
    }

    static string Profile()
    {
        // One frame first, so the profile shows its latest data.
        StandIn.Frame();
        var profile = MenuStateController.Instance.menuStateRoot.GetComponentInChildren<ProfileMenuController>();
        var stats = profile.statRoot.GetComponentsInChildren<PlayerStatHelper>().Select(s => s.statText.text + "=" + s.statValueText.text);
        return profile.profileItem.Username.text + " " + profile.profileItem.Rank.text + " " + profile.leagueIcon.sprite.name + " " + string.Join(",", stats);
    }

    [Fact]
    public void LeaguesShowTheirRowsAndTheProfileButtonAndATopPlayerOpenTheirProfiles()
    {
        var leagues = new GameObject("Leagues").AddComponent<LeagueManager>();
        // The leagues are added out of order; the rows keep list order, and a rating of 150 falls
        // in Silver (100 to below 200).
        foreach (var (name, rank) in new[] { ("Silver", 100), ("Bronze", 0), ("Gold", 200) })
        {
            leagues.leagues.Add(new League { friendlyName = name, startRank = rank, leagueIcon = Icon(name.ToLower()) });
        }
        User.Me.SkillRating = 150;
        var view = Off<LeagueViewController>("LeagueView");
        view.leagueIcon = Ui<Image>("Icon", view.gameObject);
        view.playerName = Tmp("Name", view.gameObject);
        view.rank = Tmp("Rank", view.gameObject);
        view.leagueRoot = Ui<RectTransform>("Leagues", view.gameObject);
        var item = (view.arenaContentPrefab = StandIn.Prefab("League")).AddComponent<LeagueItemHelper>();
        (item.leagueIcon, item.startRank, item.leagueName) = (Ui<Image>("Icon", item.gameObject), Tmp("Start", item.gameObject), Tmp("Name", item.gameObject));
        view.gameObject.SetActive(true);
        // Enabled a second time, the view still shows three rows, as the assert below requires.
        view.gameObject.SetActive(false);
        view.gameObject.SetActive(true);
        StandIn.Frame();
        var rows = view.leagueRoot.GetComponentsInChildren<LeagueItemHelper>().Select(r => r.leagueName.text + " " + r.startRank.text + " " + r.leagueIcon.sprite.name);
        Assert.Equal(new[] { "Silver 100 silver", "Bronze 0 bronze", "Gold 200 gold" }, rows);
        Assert.Equal(User.Me.Username + " 150 silver", view.playerName.text + " " + view.rank.text + " " + view.leagueIcon.sprite.name);

        var state = MenuState("PROFILE");
        var profile = state.AddComponent<ProfileMenuController>();
        profile.profileItem = Ui<ProfileItem>("Item", state);
        (profile.profileItem.Username, profile.profileItem.Rank) = (Tmp("Username", state), Tmp("Rank", state));
        profile.leagueIcon = Ui<Image>("League", state);
        profile.statRoot = Ui<RectTransform>("Stats", state);
        var stat = (profile.statPrefab = StandIn.Prefab("Stat")).AddComponent<PlayerStatHelper>();
        (stat.statText, stat.statValueText) = (Tmp("Stat", stat.gameObject), Tmp("Value", stat.gameObject));
        new GameObject("ProfileButton").AddComponent<ProfileMenuButton>().Click();
        Assert.True(Opened("PROFILE"));
        // A player with no stats shows only HighestTrophies, at 0.
        Assert.Equal(User.Me.Username + " 150 silver HighestTrophies=0", Profile());

        var top = AddUser("Ace", 250);
        server.Store.Change(top.Id, u => u.UserData["PlayerStats"] = new JObject { ["HighestTrophies"] = 260, ["Wins"] = 7 });
        var ratings = Leaderboard(LeaderboardType.SKILL_RATING);
        Assert.True(StandIn.RunUntil(() => Rows(ratings).Length == 2, 20f));
        // Opening another user's profile shows a waiting popup; that popup closes within 2 s of
        // the profile loading.
        Rows(ratings)[0].OnClickTopPlayer();
        Assert.Equal("WAITING FOR SERVER", OpenPopup().header.text);
        Assert.True(StandIn.RunUntil(() => Profile().StartsWith("Ace"), 20f));
        // A rating of 250 is at or above Gold's 200.
        Assert.Equal("Ace 250 gold HighestTrophies=260,Wins=7", Profile());
        Assert.True(StandIn.RunUntil(() => OpenPopup() == null, 2f));
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void HighscoresReloadPerTrackAndCountryAndAFailedProfileLoadShowsAnError()
    {
        Post(AddUser("Ann", 0, "FI"), "Track01", 60f);
        Post(AddUser("Bob", 0, "SE"), "Track01", 61f);
        Post(AddUser("Cid", 0, "SE"), "Track02", 50f);
        var times = Leaderboard(LeaderboardType.HIGHSCORE);
        Assert.True(StandIn.RunUntil(() => Rows(times).Length == 2, 20f));
        // The local view filters by the player's own country.
        User.Me.Country = "SE";
        // Pressed again while its page is on the way, the list fills from the last press only.
        times.OnLocal();
        times.OnLocal();
        Assert.True(StandIn.RunUntil(() => Rows(times).Length == 1, 20f));
        // For a further second the count stays at 1, so no earlier response adds rows.
        Assert.False(StandIn.RunUntil(() => Rows(times).Length != 1, 1f));
        Assert.Equal("1. Bob 1:01.000 ", Row(times, 0));
        times.OnGlobal();
        Assert.True(StandIn.RunUntil(() => Rows(times).Length == 2, 20f));

        times.gameObject.SetActive(false);
        // The level is selected while the board is inactive; activating it again reloads the board
        // for Track02.
        LevelManager.Instance.SelectLevel(new TrackDef { trackID = "Track02" });
        times.gameObject.SetActive(true);
        Assert.True(StandIn.RunUntil(() => Rows(times).Length == 1, 20f));
        Assert.Equal("1. Cid 0:50.000 ", Row(times, 0));

        // With the server stopped, loading a profile ends in an error popup.
        server.Stop();
        Rows(times)[0].OnClickTopPlayer();
        Assert.True(StandIn.RunUntil(() => OpenPopup()?.header.text == "SERVER ERROR", 20f));
        Assert.Equal("FAILED TO LOAD PROFILE DATA", OpenPopup().content.text);
    }
}
