/*
 * Checks the career mode end to end against a local backend: the cup menu, the level map of a cup,
 * starting a career race from the lobby or a menu link, and storing the goals met when a race
 * ends. The constructor starts the server and the menu scene and builds two cups from four levels.
 * Rookie holds three career races joined by a corner, a medal lock and a chest. Pro holds one
 * multiplayer race and needs 100 trophies. Per-cup, per-level career bits are written by SetBits
 * to both the logged-in user and the server store, so each test starts from a known goal state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static LeaderboardTests;

// Career cups, the level map, career race starts and goals, from a started game in its menu scene.
public class CareerTests : IDisposable
{
    /// <summary>
    /// The backend the logged-in user talks to; it is started in the constructor and disposed after
    /// each test.
    /// </summary>
    readonly BackendServer server = new BackendServer();
    /// <summary>
    /// The four levels, in creation order: 0 to 2 are career races on Track01, Track02 and Track01,
    /// and 3 is a multiplayer race on Track01.
    /// </summary>
    readonly List<CareerLevelDef> levels = new List<CareerLevelDef>();
    /// <summary>
    /// Filled by Cup in the order the cups are declared, so cups[0] is Rookie and cups[1] is Pro.
    /// </summary>
    readonly List<CareerCupDef> cups = new List<CareerCupDef>();

    public CareerTests()
    {
        server.Start();
        // The menu scene must be up before the menu states and level manager below are used.
        StartMenu();
        new GameObject("Chests").AddComponent<ChestManager>();
        // Each tuple is a track and game type; the friendly name takes the count so far, giving
        // "Race 0" to "Race 3".
        foreach (var (track, type) in new[] { ("Track01", GameType.CAREER), ("Track02", GameType.CAREER), ("Track01", GameType.CAREER), ("Track01", GameType.MULTIPLAYER) })
        {
            var level = ScriptableObject.CreateInstance<CareerLevelDef>();
            (level.trackID, level.friendlyName, level.gameType) = (track, "Race " + levels.Count, type);
            level.opponents = new List<AIDef> { ScriptableObject.CreateInstance<AIDef>() };
            level.ghosts = new List<TextAsset>();
            // Every level gets the same three goals, which makes the career bits of a race a bit
            // per goal: 1 for the race goal, 2 for the coin goal and 4 for the no-boost goal. So 7
            // means all three medals, and 3 means two.
            level.raceGoal = Goal(CareerGoalType.COIN_SPLASH, 0, "Finish");
            level.extraGoal1 = Goal(CareerGoalType.COIN_SPLASH, 1, "A coin");
            level.extraGoal2 = Goal(CareerGoalType.NO_BOOST, 0, "No boost");
            levels.Add(level);
        }
        // Rookie's map is a chain by index: race 0 to corner 1, then race 1 at 2, then a lock at 3
        // needing 3 medals, a chest at 4, and race 2 at 5, which ends the chain.
        Cup("Rookie", 0, levels.Take(3), Node(NodeType.MATCH, 0, 1), Node(NodeType.CORNER, 0, 2), Node(NodeType.MATCH, 1, 3),
            Node(NodeType.LOCK, 0, 4, 3), Node(NodeType.REWARD, 0, 5), Node(NodeType.MATCH, 2));
        Cup("Pro", 100, levels.Skip(3), Node(NodeType.MATCH, 0));
        // The cups are added to the level manager so the cup menu and the map read these cups.
        LevelManager.Instance.CareerCups.AddRange(cups);
        // Gives matchmaking the level map as its parent, so leaving matchmaking returns to
        // CAREER_LEVELS, as the Escape step of the last test checks.
        MenuState("MATCHMAKING").GetComponent<MenuStateItem>().parentID = "CAREER_LEVELS";
    }

    public void Dispose()
    {
        // Static game and menu state is put back here, because the next test's constructor does
        // not reset it.
        StandIn.Reset();
        server.Dispose();
        (GameManager.gameType, GameManager.careerLevel, LevelManager.selectedCup, MenuStateController.nextStart) = (GameType.SINGLE_PLAYER, null, null, "");
    }

    static CareerGoalDef Goal(CareerGoalType type, int value, string name)
    {
        var goal = ScriptableObject.CreateInstance<CareerGoalDef>();
        (goal.goalType, goal.requiredValue, goal.friendlyName) = (type, value, name);
        return goal;
    }

    /// <summary>
    /// Builds a map node whose position is 100 units per child index. A child of -1 or 0 adds no
    /// link, so Node(MATCH, 2) becomes a leaf placed at y = -100. Every node names the
    /// "CareerChest" reward, but only the REWARD node is claimed.
    /// </summary>
    static NodeData Node(NodeType type, int level, int child = -1, int medals = 0)
    {
        var node = new NodeData { type = type, levelNodeIndex = level, position = new Vector2(0, 100 * child), lockRequiredMedals = medals, rewardID = "CareerChest" };
        // Repeat yields one copy of the child index when it is positive and none otherwise,
        // keeping the link list empty for leaves.
        node.childNodeIndices.AddRange(Enumerable.Repeat(child, child > 0 ? 1 : 0));
        return node;
    }

    void Cup(string name, int trophies, IEnumerable<CareerLevelDef> races, params NodeData[] nodes)
    {
        var cup = ScriptableObject.CreateInstance<CareerCupDef>();
        (cup.cupName, cup.requiredTrophies, cup.careerLevelDefs, cup.nodeDatas) = (name, trophies, races.ToList(), nodes.ToList());
        cups.Add(cup);
    }

    // Career bits as the backend holds them and the logged-in user brought them.
    void SetBits(string bits)
    {
        User.Me.UserData["CAREER"] = JArray.Parse(bits);
        server.Store.Change(User.Me.Id, u => u.UserData["CAREER"] = JArray.Parse(bits));
    }

    static AnimatedButton Button(GameObject prefab)
    {
        var button = prefab.AddComponent<AnimatedButton>();
        // The animation's colour and scale roots share one RectTransform, taken from the prefab if
        // it has one.
        button.colorRoot = button.scaleRoot = prefab.GetComponent<RectTransform>() ?? prefab.AddComponent<RectTransform>();
        button.normalState = new AnimatedButton.ButtonState { color = Color.white };
        return button;
    }

    [Fact]
    public void CupButtonsShowMedalsAndLocksAndAnOpenCupOpensItsLevels()
    {
        // Rookie's first race has all three goals (7) and its second only the race goal (1). That
        // gives 4 of 9 medals, 2 of 4 race goals and 2 of 8 extra goals, since four levels with
        // two extras each make 8. Pro has no bits, so it shows 0 of 3.
        SetBits("[[7, 1]]");
        var tips = Off<ToolTipManager>("ToolTips");
        (tips.toolTipRoot, tips.toolTipText) = (Go("Tip", null), Tmp("Text", tips.gameObject));
        tips.gameObject.SetActive(true);

        var menu = Off<CareerCupMenuController>("Cups");
        menu.buttonRoot = Ui<RectTransform>("Buttons", menu.gameObject);
        menu.scrollRect = Ui<SnappableScrollRect>("Scroll", menu.gameObject);
        menu.scrollRect.content = menu.buttonRoot;
        (menu.primaryGoalProgress, menu.secondaryGoalProgress) = (Tmp("Primary", menu.gameObject), Tmp("Secondary", menu.gameObject));
        var prefab = menu.cupButtonPrefab = StandIn.Prefab("Cup");
        prefab.AddComponent<LayoutElement>().preferredWidth = 300;
        Button(prefab);
        var cup = prefab.AddComponent<CupButtonController>();
        (cup.cupName, cup.medalsText, cup.raceCountText, cup.lockRoot) = (Tmp("Name", prefab), Tmp("Medals", prefab), Tmp("Races", prefab), Go("Lock", prefab));
        (cup.cupHeader, cup.trophyIcon, cup.levelImage, cup.lockText) = (Ui<Image>("Header", prefab), Ui<Image>("Trophy", prefab), Ui<FillImage>("Track", prefab), Tmp("LockText", cup.lockRoot));
        // The menu is switched on only after all its references and the button prefab are set.
        menu.gameObject.SetActive(true);
        StandIn.Frame();

        var buttons = menu.buttonRoot.GetComponentsInChildren<CupButtonController>();
        // Pro's lock shows the user's 0 trophies against the 100 its cup requires, and Rookie's
        // lock root is hidden.
        Assert.Equal(new[] { "ROOKIE 4/9 3 RACES False", "PRO 0/3 1 RACE True 0 / 100" },
            buttons.Select(b => b.cupName.text + " " + b.medalsText.text + " " + b.raceCountText.text + " " + b.lockRoot.activeSelf + (b.lockRoot.activeSelf ? " " + b.lockText.text : "")));
        Assert.Equal("2/4 2/8", menu.primaryGoalProgress.text + " " + menu.secondaryGoalProgress.text);

        // Clicking the locked cup shows a tooltip and leaves the selected cup unchanged; clicking
        // the open one selects it and opens the level map.
        buttons[1].GetComponent<AnimatedButton>().onClick.Invoke();
        Assert.True(tips.toolTipRoot.activeSelf);
        Assert.Contains("don't have enough trophies", tips.toolTipText.text);
        Assert.NotSame(cups[1], LevelManager.selectedCup);
        buttons[0].GetComponent<AnimatedButton>().onClick.Invoke();
        Assert.True(Opened("CAREER_LEVELS"));
        Assert.Same(cups[0], LevelManager.selectedCup);
    }

    /// <summary>
    /// Rebuilds the map by disabling and re-enabling it, runs a frame, then describes each node in
    /// child order. A race is its name plus locked, open, or done with medals drawn as * for yellow
    /// and - otherwise, marked selected when it is. A lock is "lock" plus its medal text, or
    /// "unlocked". A chest is locked, claimable or claimed. Other behaviours under the root map to
    /// null and are dropped.
    /// </summary>
    static string[] Nodes(CareerLevelsMenuController map)
    {
        map.gameObject.SetActive(false);
        map.gameObject.SetActive(true);
        StandIn.Frame();
        return map.buttonRoot.GetComponentsInChildren<MonoBehaviour>().Select(n =>
            n is CareerButtonHelper b ? b.levelName.text + (b.lockedRoot.activeSelf ? " locked" : b.completedRoot.activeSelf ? " done " + string.Concat(b.medalImages.Select(m => m.color == Color.yellow ? "*" : "-")) : " open") + (b.selectIndicator.activeSelf ? " selected" : "")
            : n is CareerLockHelper l ? (l.lockedRoot.activeSelf ? "lock " + (l.requiredMedals.activeSelf ? l.requiredMedalsText.text : "") : "unlocked")
            : n is CareerRewardButtonHelper r ? (r.lockedRoot.activeSelf ? "chest locked" : r.claimableRoot.activeSelf ? "chest" : "chest claimed") : null).Where(n => n != null).ToArray();
    }

    [Fact]
    public void LevelMapLaysOutNodesUnlocksByGoalsAndMedalsAndClaimsItsChestOnce()
    {
        // The map shows whichever cup is selected; here it is Rookie with its six nodes.
        LevelManager.selectedCup = cups[0];
        var chests = Off<ChestOpenMenuController>("ChestOpen");
        (chests.chestRoot, chests.chestName) = (Go("Chest", chests.gameObject), Tmp("Name", chests.gameObject));
        chests.gameObject.SetActive(true);
        var map = Off<CareerLevelsMenuController>("Map");
        map.gameObject.AddComponent<VallaNex.ActionHandler>();
        map.scrollRect = Ui<ScrollRect>("Scroll", map.gameObject);
        map.content = map.scrollRect.content = Ui<RectTransform>("Content", map.scrollRect.gameObject);
        var content = map.content.gameObject;
        (map.linesRoot, map.buttonRoot, map.cornerNodesRoot) = (Ui<RectTransform>("Lines", content), Ui<RectTransform>("Buttons", content), Ui<RectTransform>("Corners", content));
        (map.cornerNodePrefab = StandIn.Prefab("Corner")).AddComponent<Image>();
        var race = StandIn.Prefab("Race").AddComponent<CareerButtonHelper>();
        race.animatedButton = Button(race.gameObject);
        (race.openRoot, race.completedRoot, race.lockedRoot, race.selectIndicator) = (Go("Open", race.gameObject), Go("Done", race.gameObject), Go("Locked", race.gameObject), Go("Selected", race.gameObject));
        race.levelName = race.levelName2 = Tmp("Name", race.gameObject);
        race.medalImages = Enumerable.Range(0, 3).Select(i => Ui<Image>("Medal" + i, race.gameObject)).ToList();
        race.medalVisibleColor = Color.yellow;
        map.careerButtonPrefab = race.gameObject;
        var reward = StandIn.Prefab("Reward").AddComponent<CareerRewardButtonHelper>();
        reward.gameObject.AddComponent<RectTransform>();
        (reward.lockedRoot, reward.claimableRoot, reward.claimedRoot) = (Go("Locked", reward.gameObject), Go("Claimable", reward.gameObject), Go("Claimed", reward.gameObject));
        reward.chestIcon = reward.chestIcon2 = Ui<Image>("Icon", reward.gameObject);
        map.careerRewardButtonPrefab = reward.gameObject;
        var lck = StandIn.Prefab("Lock").AddComponent<CareerLockHelper>();
        lck.gameObject.AddComponent<RectTransform>();
        (lck.lockedRoot, lck.unlockedRoot, lck.requiredMedals) = (Go("Locked", lck.gameObject), Go("Unlocked", lck.gameObject), Go("Required", lck.gameObject));
        lck.requiredMedalsText = Tmp("Text", lck.requiredMedals);
        map.careerLockPrefab = lck.gameObject;
        map.cupDisplay = Go("Display", map.gameObject);
        map.medals = Enumerable.Range(0, 3).Select(i => Ui<Image>("Medal" + i, map.cupDisplay).gameObject).ToList();
        (map.primaryGoalInfo, map.secondaryGoalInfoA, map.secondaryGoalInfoB) = (Tmp("Primary", map.cupDisplay), Tmp("SecondaryA", map.cupDisplay), Tmp("SecondaryB", map.cupDisplay));
        (map.levelName, map.gameMode, map.nextButton, map.trackImage) = (Tmp("Level", map.cupDisplay), Tmp("Mode", map.cupDisplay), Go("Next", map.cupDisplay), Ui<FillImage>("Track", map.cupDisplay));

        // With no bits only the first race is open, and it is selected. The lock shows no count
        // and the chest stays locked. Races are labelled by their place in the cup, not by their
        // friendly names.
        Assert.Equal(new[] { "01 open selected", "02 locked", "lock ", "chest locked", "03 locked" }, Nodes(map));
        // One line per link in the chain of six nodes: 0-1, 1-2, 2-3, 3-4 and 4-5.
        Assert.Equal(5, map.linesRoot.childCount);
        Assert.Equal(Color.gray, map.cornerNodesRoot.GetComponentInChildren<Image>().color);
        // The cup display shows the selected level's name and its three goal names in upper case.
        Assert.Equal("RACE 0 FINISH A COIN NO BOOST", map.levelName.text + " " + map.primaryGoalInfo.text + " " + map.secondaryGoalInfoA.text + " " + map.secondaryGoalInfoB.text);

        // One medal on each of the first two races makes 2 of the 3 the lock needs, so the lock
        // shows "2 / 3" and the third race stays locked. The selection moves to the furthest open
        // race.
        SetBits("[[1, 1]]");
        Assert.Equal(new[] { "01 done *--", "02 done *-- selected", "lock 2 / 3", "chest locked", "03 locked" }, Nodes(map));
        // Adding the coin goal on race one makes 3 medals. That opens the lock, makes the chest
        // claimable and opens race three, which also becomes the career level.
        SetBits("[[3, 1]]");
        Assert.Equal(new[] { "01 done **-", "02 done *--", "unlocked", "chest", "03 open selected" }, Nodes(map));
        Assert.Same(levels[2], GameManager.careerLevel);

        var chest = map.buttonRoot.GetComponentInChildren<CareerRewardButtonHelper>();
        chest.TryClaimReward();
        // The claim goes through the backend, so the test waits up to 20 seconds for the
        // chest-open menu to show.
        Assert.True(StandIn.RunUntil(() => chests.chestRoot.activeSelf, 20f));
        Assert.True(chest.claimedRoot.activeSelf);
        Assert.Equal("CAREERCHEST", chests.chestName.text);
        // The server records the reward ID as claimed, so the rebuilt map shows the chest as
        // claimed rather than claimable again.
        Assert.Contains("CareerChest", server.Store.GetUser(User.Me.Id).ClaimedChests);
        Assert.Equal("chest claimed", Nodes(map)[3]);
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void LobbyStartLoadsTheCareerTrackAndAMultiplayerLevelGoesToMatchmaking()
    {
        // A lobby start followed by the forward link leads to matchmaking for a multiplayer level
        // and loads the track for a career level.
        var lobby = new GameObject("Lobby").AddComponent<CareerLobbyController>();
        var forward = new GameObject("Forward").AddComponent<MenuLink>();
        forward.menuState = "GARAGE_FORWARD";
        GameManager.careerLevel = levels[3];
        lobby.StartCareerRace();
        Assert.True(Opened("GARAGE"));
        forward.ActivateLink();
        Assert.True(Opened("MATCHMAKING"));

        GameManager.careerLevel = levels[1];
        lobby.StartCareerRace();
        Assert.True(Opened("GARAGE"));
        forward.ActivateLink();
        Assert.True(StandIn.RunUntil(() => SceneManager.GetActiveScene().name == "Track02", 5f));
        Assert.Equal(GameType.CAREER, GameManager.gameType);
        Assert.Same(levels[1], GameManager.careerLevel);
        // After loading, the game is in career mode on the same level, and the next menu start is
        // set to the level map, so returning from the race lands there.
        Assert.Equal("CAREER_LEVELS", MenuStateController.nextStart);
    }

    [Fact]
    public void ACareerRaceLinkGoesToMatchmakingOnlyForAMultiplayerLevel()
    {
        // A career race menu link skips the lobby and garage: it goes to matchmaking for the
        // multiplayer level and straight to the track otherwise.
        var start = new GameObject("Start").AddComponent<MenuLink>();
        start.menuState = "START_CAREER_RACE";
        GameManager.careerLevel = levels[3];
        start.ActivateLink();
        Assert.True(Opened("MATCHMAKING"));
        GameManager.careerLevel = levels[1];
        start.ActivateLink();
        Assert.True(StandIn.RunUntil(() => SceneManager.GetActiveScene().name == "Track02", 5f));
    }

    /// <summary>
    /// Fetches the named private static delegate on RaceController by reflection and calls it. The
    /// null-conditional call makes a field with no subscribers a no-op.
    /// </summary>
    static void Raise(string raceEvent)
    {
        ((Action)typeof(RaceController).GetField(raceEvent, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))?.Invoke();
    }

    // The player's kart with what the goals read, a coin on the track, then the race runs: start, the coin,
    // a boost, the finish (when finish is set), the end.
    GameObject Race(CareerLevelDef level, GameType type, bool finish, Action<KartBoostController> boost)
    {
        GameManager.careerLevel = level;
        GameManager.gameType = type;
        var kart = new GameObject("Kart");
        // The kart is built inactive and activated only once all its parts are on it; the car,
        // boost, lap and interpolation parts stay disabled.
        kart.SetActive(false);
        var car = kart.AddComponent<MultiplayerCar>();
        car.Player = GameHelper.Instance.GetPlayer();
        car.Player.Kart = kart;
        car.enabled = false;
        kart.AddComponent<DriftController>();
        kart.AddComponent<KartBoostController>().enabled = false;
        kart.AddComponent<LapCheck>().enabled = false;
        var model = new GameObject("Model");
        model.transform.SetParent(kart.transform);
        model.AddComponent<MyInterpolateController>().enabled = false;
        kart.SetActive(true);
        var coin = new GameObject("Coin");
        coin.AddComponent<SphereCollider>();
        coin.AddComponent<CoinController>().modelRoot = new GameObject("CoinModel").AddComponent<MeshRenderer>().transform;
        // One frame lets the new kart and coin start before the race events are raised.
        StandIn.Frame();

        // The order matters for the goals: the start comes first, then the coin and the boost
        // inside the race, and the end comes last. An unfinished race raises the end without a
        // finish.
        Raise("OnRaceStart");
        coin.GetComponent<CoinController>().Collect(kart);
        boost(kart.GetComponent<KartBoostController>());
        StandIn.Frame();
        if (finish)
        {
            kart.GetComponent<LapCheck>().Finish();
        }
        Raise("OnRaceEnd");
        return kart;
    }

    [Fact]
    public void CareerRaceEndStoresTheGoalsMetClaimsThemAndTheIndicatorCountsANewCup()
    {
        // The race end reaches the backend through the game helper, so each race test creates one.
        new GameObject("GameHelper").AddComponent<GameHelper>();
        // The badge counts by the highest trophies, as the cup menu does, not by the dropped rating.
        server.Store.Change(User.Me.Id, u => (u.SkillRating, u.UserData["PlayerStats"]["HighestTrophies"]) = (50, 150));
        // The race is finished with a coin but with a pad boost, so it meets the race and coin
        // goals but not the no-boost goal. That gives bits 3, stored as [[3]], and two medals in
        // Rookie.
        Race(levels[0], GameType.CAREER, true, b => b.StartPadBoost());
        // The rating set on the server comes back to the user only after the race result is
        // synced, so this waits for the round trip.
        Assert.True(StandIn.RunUntil(() => User.Me.SkillRating == 50, 20f));
        Assert.Equal(3, RaceGoalManager.Instance.GetCareerBits(0, 0));
        Assert.Equal("[[3]]", server.Store.GetUser(User.Me.Id).UserData["CAREER"].ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(2, RaceGoalManager.Instance.GetCupCollectedMedals(0, out _));

        var indicator = Off<CareerUIIndicator>("Indicator");
        (indicator.displayRoot, indicator.newCupsText) = (Go("Badge", indicator.gameObject), Tmp("Count", indicator.gameObject));
        indicator.gameObject.SetActive(true);
        // The indicator updates over time, so a short run lets it read the cups. With 150 highest
        // trophies against Pro's 100, one new cup is counted.
        StandIn.Run(0.3f);
        Assert.True(indicator.displayRoot.activeSelf);
        Assert.Equal("1", indicator.newCupsText.text);
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void OnlyFinishedCareerRacesCountAndAMultiplayerLevelOnlyFromTheLobby()
    {
        new GameObject("GameHelper").AddComponent<GameHelper>();
        // None of these three counts: a career race without a finish, a finished single-player
        // race, and a multiplayer race not started from the lobby. So the bits of both cups stay
        // at 0.
        Race(levels[0], GameType.CAREER, false, b => { });
        Race(levels[0], GameType.SINGLE_PLAYER, true, b => { });
        Race(levels[3], GameType.MULTIPLAYER, true, b => { });
        Assert.Equal(0, RaceGoalManager.Instance.GetCareerBits(0, 0) + RaceGoalManager.Instance.GetCareerBits(1, 0));

        GameManager.careerLevel = levels[3];
        var lobby = new GameObject("Lobby").AddComponent<CareerLobbyController>();
        // Once the lobby has started the multiplayer level, a finished race with no boost records
        // 7 for Pro's only level. Rookie's entry is stored empty as [].
        lobby.StartCareerRace();
        Race(levels[3], GameType.MULTIPLAYER, true, b => { });
        Assert.Equal(7, RaceGoalManager.Instance.GetCareerBits(1, 0));
        Assert.True(StandIn.RunUntil(() => server.Store.GetUser(User.Me.Id).UserData["CAREER"]?.ToString(Newtonsoft.Json.Formatting.None) == "[[],[7]]", 20f));

        // Leaving matchmaking with Escape keeps the multiplayer flag; the next offline career race still counts.
        lobby.StartCareerRace();
        MenuStateController.Instance.OpenMenu("MATCHMAKING");
        Assert.True(Opened("MATCHMAKING"));
        // Escape is held for one frame, then released so it does not carry into the next frame.
        StandIn.SetKey(KeyCode.Escape, true);
        StandIn.Frame();
        StandIn.SetKey(KeyCode.Escape, false);
        Assert.True(Opened("CAREER_LEVELS"));
        Race(levels[1], GameType.CAREER, true, b => { });
        // Rookie's second level gets all three goals (7), because the game type is career even
        // though the lobby last started a multiplayer level.
        Assert.Equal(7, RaceGoalManager.Instance.GetCareerBits(0, 1));
        Assert.Empty(StandIn.Errors);
    }
}
