using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Ghosts on TestTrack (RaceTests.cs) after the start's login: a time trial's ghost posted (or cached while the
// backend is down), a leaderboard ghost watched and raced, the career pace ghost and a recorded career ghost.
public class GhostTests : IDisposable
{
    /// <summary>
    /// Not readonly: the offline test disposes this server and puts a new one on the same store
    /// here, so Dispose stops whichever instance is current.
    /// </summary>
    BackendServer server = new BackendServer();
    /// <summary>
    /// A GUID makes the prefs file unique to this test instance, and Dispose deletes it, so the
    /// highscore cache written in one test is not read by another.
    /// </summary>
    readonly string prefs = Path.Combine(Path.GetTempPath(), "kart-ghost-" + Guid.NewGuid() + ".json");

    public GhostTests()
    {
        // These statics outlive a test instance, so they are cleared before the start scene builds
        // and logs in.
        GameManager.ghosts.Clear();
        GameManager.timeTrialData = null;
        server.Start();
        Start();
    }

    public void Dispose()
    {
        StandIn.Reset();
        server.Dispose();
        File.Delete(prefs);
        // Only the career test sets careerLevel; clearing it here keeps the next test's races out
        // of career mode.
        GameManager.careerLevel = null;
    }

    void Start()
    {
        // The reset comes before PlayerPrefs is pointed at this test's file, so the build reads
        // that file; the offline test calls Start again to stand for the game's next launch.
        StandIn.Reset();
        PlayerPrefs.StandInFile = prefs;
        StartScene.Build();
        Assert.True(StandIn.RunUntil(() => Backend.Instance.HasLoggedIn && SceneManager.GetActiveScene().name == "mainmenu", 20f));
    }

    // What the start scene adds for races (karts, weapons, the career ghost recorder), the leaderboard's ghost popup,
    // and the track with its drive zone and minimap; a career ghost's kart has a body and its effects.
    static void Track(bool career = false)
    {
        var go = new GameObject("RaceManagers");
        // Components are added while the object is inactive, so their awake code runs only at
        // SetActive(true), after lapCount and the kart list are filled in.
        go.SetActive(false);
        go.AddComponent<GameHelper>();
        go.AddComponent<WeaponManager>();
        go.AddComponent<CareerGhostRecorderHelper>().lapCount = 1;
        var karts = go.AddComponent<KartManager>();
        // The career branch below gives this same shared kart its body, effects and tire visuals.
        var kart = karts.sharedKart = TestTrack.KartPrefab();
        karts.karts.Add(StandIn.Prefab("kart01").AddComponent<KartDef>());
        karts.karts[0].kartID = "kart01";
        go.SetActive(true);
        LevelManager.Instance.Levels.Add(new TrackDef { trackID = TestTrack.Id });
        StandIn.RegisterScene(TestTrack.Id, () =>
        {
            // The 100 × 20 × 100 drive zone matches the drivezoneScale that Ghost writes, so
            // positions packed against the zone unpack onto the loop.
            TestTrack.Build(1, refs => (refs.driveZone = new GameObject("DriveZone").transform).localScale = new Vector3(100f, 20f, 100f));
            var map = StartScene.Child<MinimapController>(UIController.Instance, "Minimap");
            map.mapRoot = (RectTransform)map.transform;
            map.playerIcon = map.kartIcon = map.ghostIcon = map.weaponIcon = StandIn.Prefab("Icon");
        });
        var popup = StandIn.Prefab("GhostPopup");
        popup.AddComponent<CanvasGroup>();
        popup.AddComponent<PopupController>().content = StartScene.Child<TMPro.TextMeshProUGUI>(popup.AddComponent<RectTransform>(), "Content");
        popup.AddComponent<GhostPopupHelper>();
        StandIn.RegisterResource("Popups/GhostPopup", popup);
        if (career)
        {
            // The career test reads the alpha of this material's _Color to see the pace ghost fade
            // in.
            StartScene.Child<MeshRenderer>(kart.transform, "Body").sharedMaterial = new Material(Shader.Find("Kart"));
            var effects = kart.AddComponent<KartEffectsController>();
            effects.driftParticlesLeft = StartScene.Child<ParticleSystem>(kart.transform, "DriftLeft");
            effects.driftParticlesRight = StartScene.Child<ParticleSystem>(kart.transform, "DriftRight");
            var wheels = kart.GetComponent<KartPhysicsController>().wheels;
            (effects.rearLeft = wheels[3].gameObject.AddComponent<TireVisualController>()).wheel = wheels[3];
            (effects.rearRight = wheels[2].gameObject.AddComponent<TireVisualController>()).wheel = wheels[2];
        }
    }

    // A lap of TestTrack's loop in 200 samples (12 s); with boosts, an item boost in samples 30-59 and a drift in 80-119.
    static Vector3 Loop(float k)
    {
        // Worked values: k = 0 gives (70, 0.3, 0); k = 50 gives angle -π/2 and (0, 0.3, -45); k =
        // 200 comes back to the start.
        float a = -k / 200f * Mathf.PI * 2f;
        return new Vector3(Mathf.Cos(a) * 70f, 0.3f, Mathf.Sin(a) * 45f);
    }

    static string Ghost(bool boosts)
    {
        // 0.02 s per step × frameInterval 3 = 0.06 s per sample, and 200 intervals × 0.06 s = the
        // 12 s totalTime.
        var ghost = new GhostData { trackName = TestTrack.Id, totalTime = 12f, lapTimes = new[] { 12f }, timestep = 0.02f, frameInterval = 3, drivezoneScale = new Vector3(100f, 20f, 100f) };
        // The bound is inclusive, giving 201 samples with the last one back at the start; the
        // offline test checks that count after its round trip.
        for (int i = 0; i <= 200; i++)
        {
            // Each sample faces the next point on the loop.
            ghost.data.Add(new GhostDataSample { position = Loop(i), rotation = Quaternion.LookRotation(Loop(i + 1) - Loop(i)), isItemBoostOn = boosts && i >= 30 && i < 60, isDrifting = boosts && i >= 80 && i < 120 });
        }
        return GhostDataProcessor.GetJSON(ghost).ToString();
    }

    static bool Race(RaceState state)
    {
        // Polls for up to 60 s, because a race controller exists only after the track scene has
        // loaded.
        return StandIn.RunUntil(() => RaceController.Instance != null && RaceController.Instance.raceState == state, 60f);
    }

    [Fact]
    public void ATimeTrialLapIsRecordedAndPostedWithItsGhost()
    {
        Track();
        LevelManager.Instance.Load(TestTrack.Id, GameType.TIME_TRIAL);
        Assert.True(Race(RaceState.COUNTDOWN));
        GameObject me = GameHelper.Instance.GetPlayer().Kart;
        me.GetComponent<KartInputController>().EnableAI(false);
        // Waits up to 90 s for the lap to finish; the finish position is kept so the ghost's last
        // sample can be checked against it.
        Assert.True(StandIn.RunUntil(() => me.GetComponent<LapCheck>().GetPlayerResult().finished, 90f));
        Vector3 end = me.transform.position;
        // Posting happens in the background, so the test polls the board, with empty filters,
        // until exactly one score is on it.
        Assert.True(StandIn.RunUntil(() => server.Store.Board(TestTrack.Id, "", "").Count == 1, 20f));

        var score = server.Store.Board(TestTrack.Id, "", "")[0];
        float time = me.GetComponent<LapCheck>().GetPlayerResult().totalTime;
        // The score's filter is the kart id, and its value is exactly the time LapCheck reports.
        Assert.Equal((User.Me.Id, "kart01", time), (score.UserId, score.Filter, score.Score));
        var json = JObject.Parse(score.Metadata);
        var samples = new MemoryStream();
        // The "Data" field is base64 over gzip; decompressing it gives the raw packed samples.
        new GZipStream(new MemoryStream(Convert.FromBase64String(json.GetValue<string>("Data"))), CompressionMode.Decompress).CopyTo(samples);
        // Whole 29-byte samples, one every third physics step of the lap.
        Assert.Equal(0, samples.Length % 29);
        // A 12 s lap at 0.06 s per sample gives 200 samples; the range allows 199 to 202.
        Assert.InRange(samples.Length / 29, time / 0.06f - 1f, time / 0.06f + 2f);
        GhostData ghost = GhostDataProcessor.ParseJSON(json);
        Assert.Equal((TestTrack.Id, time, 1), (ghost.trackName, ghost.totalTime, ghost.lapTimes.Length));
        Assert.InRange(Vector3.Distance(ghost.data.Last().position, end), 0f, 3f);
    }

    [Fact]
    public void AScorePostedWhileTheBackendIsDownIsCachedAndPostedAtTheNextStart()
    {
        // The store is kept so the score posted after the restart can be read from it.
        var store = server.Store;
        server.Dispose();
        HttpRequest posted = null;
        // Posting with the server down: the callback still runs, with a failed request.
        Backend.Instance.PostHighscore("Track01", "kart01", 42.5f, Encoding.UTF8.GetBytes(Ghost(false)), req => posted = req);
        Assert.True(StandIn.RunUntil(() => posted != null, 20f));
        Assert.False(posted.IsSuccess);
        // The failed post leaves exactly one entry in the cached highscore list.
        Assert.Single(JArray.Parse(PlayerPrefs.GetString("highscoreCache")));

        // The new server shares the old store; Start then rebuilds the start scene and logs in
        // again, as the next launch would.
        server = new BackendServer(5000, store);
        server.Start();
        Start();
        // Sending the cache resends the score and empties the cached list to "[]".
        Assert.True(StandIn.RunUntil(() => store.Board("Track01", "", "").Count == 1 && PlayerPrefs.GetString("highscoreCache") == "[]", 20f));
        var score = store.Board("Track01", "", "")[0];
        Assert.Equal((User.Me.Id, "kart01", 42.5f), (score.UserId, score.Filter, score.Score));
        Assert.Equal(201, GhostDataProcessor.ParseJSON(JObject.Parse(score.Metadata)).data.Count);
    }

    [Fact]
    public void ParseJsonGivesBackTheSamplesWithinThePackingsPrecision()
    {
        // The first two samples sit at zone + size and zone - size, testing the outer ends of each
        // axis.
        Vector3 zone = new Vector3(10f, 0f, -20f), size = new Vector3(200f, 20f, 150f);
        var ghost = new GhostData { lapTimes = new[] { 30.25f, 31.25f }, drivezonePos = zone, drivezoneScale = size };
        // A yaw of 359.9° tests angles just below the wrap.
        ghost.data.Add(new GhostDataSample { position = zone + size, rotation = Quaternion.Euler(0f, 359.9f, 0f), input = 1, isDrifting = true, isPadBoostOn = true, boostStage = 2 });
        ghost.data.Add(new GhostDataSample { position = zone - size, rotation = Quaternion.Euler(-12f, 97.5f, 4f), isItemBoostOn = true, isLandingBoostOn = true, sparkStage = 3 });
        ghost.data.Add(new GhostDataSample { position = new Vector3(-47.3f, 3.21f, 99.9f), rotation = Quaternion.Euler(30f, -170f, -25f), input = -1, isDriftBoostOn = true });

        // A full round trip through JSON text, as a score's metadata would travel.
        var back = GhostDataProcessor.ParseJSON(JObject.Parse(GhostDataProcessor.GetJSON(ghost).ToString()));
        Assert.Equal(ghost.lapTimes, back.lapTimes);
        Assert.Equal(3, back.data.Count);
        for (int i = 0; i < 3; i++)
        {
            GhostDataSample a = ghost.data[i], b = back.data[i];
            // Within one step of the packing: the zone's half size / 32767 on each axis, 180 / 32767 degrees per angle.
            Vector3 error = Vector3.Scale(b.position - a.position, new Vector3(32767f / size.x, 32767f / size.y, 32767f / size.z));
            Assert.True(Mathf.Max(Mathf.Abs(error.x), Mathf.Abs(error.y), Mathf.Abs(error.z)) <= 1f, i + ": " + error);
            Assert.InRange(Quaternion.Angle(a.rotation, b.rotation), 0f, 0.02f);
            // Input, flags and stages must come back exactly.
            Assert.Equal((a.input, a.isDrifting, a.isDriftBoostOn, a.isPadBoostOn, a.isItemBoostOn, a.isLandingBoostOn, a.boostStage, a.sparkStage),
                (b.input, b.isDrifting, b.isDriftBoostOn, b.isPadBoostOn, b.isItemBoostOn, b.isLandingBoostOn, b.boostStage, b.sparkStage));
        }
    }

    [Fact]
    public void ALeaderboardGhostIsWatchedThenRacedBesideThePlayer()
    {
        Track();
        // Both users post the same boosting 12 s ghost, and a row keeps only the score id the
        // popup needs.
        var rows = new[] { "rival", "second" }.Select(name => new HighscoreItem { Id = server.Store.PostScore(server.Store.Login(name, ""), TestTrack.Id, "kart01", 12f, Ghost(true), out int rank).Id }).ToList();
        // popup(i) opens the ghost popup with leaderboard row i.
        Func<int, GhostPopupHelper> popup = i => PopupManager.Instance.OpenPopup("GhostPopup", p => p.GetComponent<GhostPopupHelper>().SetData(rows[i])).GetComponent<GhostPopupHelper>();

        // A ghost race with no ghost chosen races an empty room.
        LevelManager.Instance.Load(TestTrack.Id, GameType.GHOST);
        Assert.True(Race(RaceState.RACE));
        Assert.Empty(GameHelper.Instance.GetRoom().Clients);
        LevelManager.Instance.LoadMenu();
        Assert.True(StandIn.RunUntil(() => LevelManager.Instance.IsMainmenu(), 20f));

        // Watching loads a GHOST game holding only the chosen ghost.
        popup(0).OnWatchButton();
        Assert.True(Race(RaceState.RACE));
        Assert.Equal(GameType.GHOST, GameManager.gameType);
        GameObject ghost = GameHelper.Instance.GetRoom().Clients.Single().Kart;
        float start = Time.time;
        // At 1.2 s the ghost is on sample 20, with no effect; at 2.4 s it is on sample 40, inside
        // the item boost (30–59); at 6 s it is on sample 100, inside the drift (80–119).
        foreach (var (at, boost, drift) in new[] { (1.2f, false, false), (2.4f, true, false), (6f, false, true) })
        {
            StandIn.RunUntil(() => Time.time - start >= at);
            // The ghost stays within 1 m of the loop point for the elapsed time / 0.06 s.
            Assert.InRange(Vector3.Distance(ghost.transform.position, Loop((Time.time - start) / 0.06f)), 0f, 1f);
            Assert.Equal((boost, drift), (ghost.GetComponent<KartBoostController>().IsBoosting(), ghost.GetComponent<DriftController>().IsDrifting()));
        }
        // Out of samples, the ghost race returns to the menu.
        Assert.True(StandIn.RunUntil(() => LevelManager.Instance.IsMainmenu(), 20f));

        // Another ghost raced is the only one beside the player.
        popup(1).OnRaceButton();
        // Racing goes through the garage with TestTrack already selected.
        Assert.True(StandIn.RunUntil(() => MenuStateController.Instance.currentMenuState == "GARAGE" && LevelManager.Instance.SelectedLevelId == TestTrack.Id, 5f));
        // A MenuLink to GARAGE_FORWARD stands in for the garage's forward button.
        var forward = new GameObject("GarageForward").AddComponent<MenuLink>();
        forward.menuState = "GARAGE_FORWARD";
        forward.ActivateLink();
        Assert.True(Race(RaceState.COUNTDOWN));
        // Racing a ghost runs as a time trial, with the player recorded and the ghost played back.
        Assert.Equal(GameType.TIME_TRIAL, GameManager.gameType);
        var karts = GameHelper.Instance.GetRoom().Clients.Select(c => c.Kart).ToList();
        Assert.Equal(2, karts.Count);
        Assert.NotNull(karts.Single(k => k.GetComponent<MultiplayerCar>().Player.IsMe).GetComponent<GhostRecorder>());
        // The ghost kart starts at Loop(0), its first sample.
        Assert.InRange(Vector3.Distance(Loop(0), karts.Single(k => k.GetComponent<GhostPlayer>() != null).transform.position), 0f, 0.01f);
        // The two karts start 2–10 m apart.
        Assert.InRange(Vector3.Distance(karts[0].transform.position, karts[1].transform.position), 2f, 10f);
    }

    [Fact]
    public void TheCareerPaceGhostFadesInWhenThePlayerLeadsAndACareerGhostIsRecorded()
    {
        Track(true);
        var level = GameManager.careerLevel = ScriptableObject.CreateInstance<CareerLevelDef>();
        (level.trackID, level.lapCount, level.ghosts) = (TestTrack.Id, 2, new List<TextAsset> { new TextAsset(Ghost(false)) });
        level.opponents = new List<AIDef> { ScriptableObject.CreateInstance<AIDef>() };
        LevelManager.Instance.Load(TestTrack.Id, GameType.CAREER);
        Assert.True(Race(RaceState.INTRO));
        var room = GameHelper.Instance.GetRoom();
        GameObject ghost = room.Clients.Single(c => c.IsGhost).Kart, me = GameHelper.Instance.GetPlayer().Kart;
        // The name plate the race links to other karts.
        var plate = new GameObject("NamePlate", typeof(PlayerNameController));
        // The plate is linked to the ghost kart, so its active state follows the ghost.
        ghost.GetComponent<MultiplayerCar>().LinkedItems.Add(plate);
        me.GetComponent<KartInputController>().EnableAI(false);
        Assert.True(Race(RaceState.RACE));
        room.Clients.Single(c => c.IsBot).Kart.GetComponentInChildren<KartAIController>().ActivateAI(false);

        Renderer body = ghost.GetComponentInChildren<MeshRenderer>();
        // Within 30 s the ghost's body turns on; by then the lead over second place is more than
        // 50 and the ghost's plate is shown.
        Assert.True(StandIn.RunUntil(() => body.enabled, 30f));
        Assert.True(GameManager.Instance.GetDistanceBetweenFirstAndSecond() > 50f);
        Assert.True(plate.activeSelf);
        // The body starts fully transparent and must reach alpha 0.15 within 1.5 s.
        Assert.Equal(0f, body.materials[0].GetColor("_Color").a);
        Assert.True(StandIn.RunUntil(() => body.materials[0].GetColor("_Color").a >= 0.15f, 1.5f));

        var helper = CareerGhostRecorderHelper.Instance;
        // Recording switches to a one-lap time trial, matching the lapCount of 1 set on the helper
        // in Track.
        helper.StartRecording();
        Assert.True(StandIn.RunUntil(() => helper.Recording, 20f));
        Assert.Equal((GameType.TIME_TRIAL, 1), (GameManager.gameType, RaceController.Instance.lapCount));
        // The kart is fetched again because the recording race has a player kart of its own.
        me = GameHelper.Instance.GetPlayer().Kart;
        me.GetComponent<KartInputController>().EnableAI(false);
        Assert.True(StandIn.RunUntil(() => !helper.Recording, 90f));
        // The recording went to the helper, not to the leaderboard.
        Assert.True(me.GetComponent<LapCheck>().GetPlayerResult().finished);
        Assert.True(GhostDataProcessor.ParseJSON(me.GetComponent<GhostRecorder>().GetGhostData()).data.Count > 100);
        // Two more seconds pass and the board is still empty, so the lap was never posted.
        StandIn.Run(2f);
        Assert.Empty(server.Store.Board(TestTrack.Id, "", ""));
    }
}
