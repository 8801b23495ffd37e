/*
 * Builds a small in-memory game (managers, a shared kart body and a looped elliptical track) and
 * drives whole races on it through the StandIn frame loop. TestTrack.Managers registers a scene
 * builder under TestTrack.Id, so the track scene is built only when LevelManager.Load asks for
 * that id. Each RaceTests test then loads, advances game time with StandIn.Run or RunUntil, and
 * asserts on laps, places, lanes, upgrades, items, challenge time, respawns and line crossings.
 * The constructor and Dispose reset StandIn and the static GameManager and menu settings, which
 * would otherwise carry from one test into the next. Dispose also fails the test if StandIn logged
 * any errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json.Linq;
using OptimizedRaycast;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The start managers, kart prefab and track scene as the engine would load them: a flat road in the collision tree, a
// looped spline (an ellipse of 70 x 45 m round Center) with its AI path (racing line 4 m inside), spawn points, race, UI.
public static class TestTrack
{
    /// <summary>
    /// One key serves both the scene registration and the TrackDef added to LevelManager, so
    /// Load(Id, ...) finds the level and its builder together.
    /// </summary>
    public const string Id = "TestTrack";
    /// <summary>
    /// The ellipse and the AI path are built around this point; the AI path is pulled toward it,
    /// and BotsDriveTheirLanes measures "inward" against it.
    /// </summary>
    public static readonly Vector3 Center = Vector3.zero;

    // Registers the track and builds the managers (one kart, one weapon); setup runs before they wake.
    public static GameObject Managers(Action<GameObject> setup = null, int laps = 2, Action<SceneReferences> scene = null)
    {
        // The closure captures laps and scene and runs on every load of the track, so each load
        // gets a freshly built scene.
        StandIn.RegisterScene(Id, () => Build(laps, scene));
        var go = new GameObject("Managers");
        // Components added to an inactive object do not wake until it is activated at the end, so
        // setup can still change the shared kart and the lists.
        go.SetActive(false);
        go.AddComponent<Backend>();
        go.AddComponent<CareerGhostRecorderHelper>();
        go.AddComponent<GameManager>();
        go.AddComponent<LevelManager>().Levels.Add(new TrackDef { trackID = Id });
        go.AddComponent<GameHelper>();
        var karts = go.AddComponent<KartManager>();
        // sharedKart is the common kart body; karts[0] is a separate model prefab with id
        // "kart01", the id the speed-upgrade test saves in the user's KART data.
        karts.sharedKart = KartPrefab();
        karts.karts.Add(StandIn.Prefab("kart01").AddComponent<KartDef>());
        karts.karts[0].kartID = "kart01";
        go.AddComponent<WeaponManager>().weapons.Add(ScriptableObject.CreateInstance<WeaponDef>());
        // The one weapon is "rocket", the id the track-items test gives its own item box.
        go.GetComponent<WeaponManager>().weapons[0].weaponID = "rocket";
        setup?.Invoke(go);
        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// Builds the shared kart body: the root carries physics, input, drift, boost, reset, network
    /// and lap tracking, and the Visual, AI and Hit children hold the interpolated visual, the AI
    /// driver with its lane, and the hit box.
    /// </summary>
    public static GameObject KartPrefab()
    {
        var kart = StandIn.Prefab("Kart");
        GameObject visual = Child(kart, "Visual"), ai = Child(kart, "AI"), hit = Child(kart, "Hit");
        // Four wheels at x and z of ±0.6, in the order (0.6, 0.6), (-0.6, 0.6), (0.6, -0.6),
        // (-0.6, -0.6): the outer loop picks z, the inner loop picks x.
        var wheels = new[] { 0.6f, -0.6f }.SelectMany(z => new[] { 0.6f, -0.6f }.Select(x => Child(kart, "Wheel", new Vector3(x, 0, z)))).ToList();
        // The rigidbody is kinematic, so the engine's own rigid-body simulation never moves the
        // kart; its motion comes from the kart's controllers.
        kart.AddComponent<Rigidbody>().isKinematic = true;
        kart.AddComponent<InterpolateData>();
        kart.AddComponent<KartPhysicsSettings>().hitCollider = hit.AddComponent<BoxCollider>();
        kart.AddComponent<KartPhysicsController>().wheels = wheels.Select(w => { var c = w.AddComponent<WheelController>(); c.length = 0.6f; return c; }).ToList();
        kart.AddComponent<KartPhysicsHelper>();
        kart.AddComponent<DriftController>();
        kart.AddComponent<KartInputController>();
        kart.AddComponent<KartBoostController>();
        kart.AddComponent<KartResetController>();
        kart.AddComponent<MultiplayerCar>();
        kart.AddComponent<LapCheck>();
        visual.AddComponent<MyInterpolateController>();
        ai.AddComponent<KartAIController>();
        ai.AddComponent<DrivingLaneController>();
        return kart;
    }

    /// <summary>
    /// worldPositionStays is false, so `at` is taken relative to the parent, as the wheel offsets
    /// and spawn points expect.
    /// </summary>
    static GameObject Child(GameObject parent, string name, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    // scene adds to the track before SceneReferences wakes.
    public static void Build(int laps, Action<SceneReferences> scene = null)
    {
        // The single surface definition is used both for the road object and as the scene's
        // default surface.
        var road = ScriptableObject.CreateInstance<SurfaceDef>();
        var mesh = new Mesh();
        // A flat 300 x 300 square at y = 0, centred on the origin, split into two triangles by the
        // index list below.
        mesh.vertices = new[] { new Vector3(-150, 0, -150), new Vector3(-150, 0, 150), new Vector3(150, 0, -150), new Vector3(150, 0, 150) };
        mesh.triangles = new[] { 0, 1, 2, 2, 1, 3 };
        var ground = new GameObject("Road");
        ground.AddComponent<MeshColliderGUID>().collisionMesh = mesh;
        var surface = ground.AddComponent<SurfaceData>();
        surface.surfaceDef = road;
        surface.isRoad = true;

        // SceneReferences stays inactive while its fields are filled, so they are all set before
        // it wakes.
        var refsGo = new GameObject("SceneReferences");
        refsGo.SetActive(false);
        var refs = refsGo.AddComponent<SceneReferences>();
        refs.collisionTree = Tree(mesh);
        refs.defaultSurface = road;
        refs.driveZone = new GameObject("DriveZone").transform;
        refs.defaultSpline = new GameObject("Spline");
        var sampler = refs.defaultSplineSampler = refs.defaultSpline.AddComponent<SplineSampler>();
        // 16 control points at angles -i·π/8. i = 0 gives (70, 0, 0) and i = 4 gives (0, 0, -45),
        // so the loop runs from +x toward -z.
        sampler.points = Enumerable.Range(0, 16).Select(i => new Vector3(Mathf.Cos(-i * Mathf.PI / 8) * 70, 0, Mathf.Sin(-i * Mathf.PI / 8) * 45)).ToList();
        Child(refs.defaultSpline, "AIPath").AddComponent<AIPathDef>().SetPoints(Enumerable.Range(0, 20).Select(i =>
        {
            // The path is sampled at 20 even steps of the spline parameter, t = 0, 0.05, … 0.95.
            Vector3 p = sampler.Evaluate(i / 20f).GetPosition();
            // Each path point is moved 4 along the direction to Center and keeps its t, so a test
            // can compare it with sampler.Evaluate(t).
            return new AIPathDef.AIPathPoint(p + (Center - p).normalized * 4f, i / 20f);
        }).ToList());
        scene?.Invoke(refs);
        refsGo.SetActive(true);
        // The camera is tagged MainCamera so the engine's main-camera lookup finds it; the
        // time-trial test reads CameraPositionsGenerator's positions.
        new GameObject("Mirror").AddComponent<TrackMirroringController>();
        var cam = new GameObject("Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraPositionsGenerator>();

        var race = new GameObject("Race").AddComponent<RaceController>();
        race.lapCount = laps;
        for (int i = 0; i < 4; i++)
        {
            // Spawn points sit at t = 0.985, 0.973, 0.961 and 0.949, all just before the start
            // line at t = 1.
            var r = sampler.Evaluate(0.985f - i * 0.012f);
            // Even spawns are set 2 to the right of the spline and odd spawns 2 to the left,
            // giving a staggered grid; each is lifted 0.3 above the road.
            var spawn = Child(race.gameObject, "Spawn" + i, r.GetPosition() + r.GetRight() * (i % 2 == 0 ? 2f : -2f) + Vector3.up * 0.3f).transform;
            // Each kart faces the spline's direction of travel at its spawn.
            spawn.rotation = Quaternion.LookRotation(r.GetDirection(), Vector3.up);
            race.spawnPoints.Add(spawn);
        }

        var ui = new GameObject("UI");
        // The UI is built inactive so the lap display and the results are wired before
        // UIController and its children wake.
        ui.SetActive(false);
        ui.AddComponent<UIController>();
        Child(ui, "Lap").AddComponent<LapDisplayController>().lapCount = Child(ui, "LapText").AddComponent<TextMeshProUGUI>();
        var results = Child(ui, "Results").AddComponent<ResultsController>();
        results.resultsRoot = results.gameObject;
        results.resultsText = results.gameObject.AddComponent<TextMeshProUGUI>();
        // The results panel starts hidden; the single-race test finds it showing the player's line
        // once the race is over.
        results.gameObject.SetActive(false);
        ui.SetActive(true);
    }

    // The road's collision tree, as the build step bakes it into the scene's TextAsset.
    static TextAsset Tree(Mesh mesh)
    {
        var v = mesh.vertices;
        var t = mesh.triangles;
        // Makes one Triangle for each index triple; for the road that is the two triangles of the
        // square.
        var tris = Enumerable.Range(0, t.Length / 3).Select(i => new Triangle(v[t[3 * i]], v[t[3 * i + 1]], v[t[3 * i + 2]])).ToList();
        var tree = new TriangleQuadtree(tris, new QuadtreeBoundingBox(0, 0, 160, 160), 2, 4);
        // The raycast nodes are computed before the tree is serialised, so the stored container
        // carries them.
        tree.CalculateRaycastNodes();
        var stream = new MemoryStream();
        new BinaryFormatter().Serialize(stream, new TriangleContainer(tree));
        // The serialised bytes become the TextAsset that SceneReferences.collisionTree holds.
        return new TextAsset(stream.ToArray());
    }
}

// Races on the test track (and the saved kart upgrades), loaded as the menu loads it.
public class RaceTests : IDisposable
{
    static readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();

    public RaceTests()
    {
        // The seed 7 makes the bots' random choices repeat from run to run; the ghosts and the
        // time-trial data are static and would otherwise outlive a test.
        StandIn.Reset();
        UnityEngine.Random.InitState(7);
        GameManager.ghosts.Clear();
        GameManager.timeTrialData = null;
    }

    public void Dispose()
    {
        // The errors are copied before the reset. The assertion comes last, so the statics are put
        // back even when it fails.
        var errors = StandIn.Errors.ToList();
        StandIn.Reset();
        GameManager.careerLevel = null;
        GameManager.gameType = GameType.SINGLE_PLAYER;
        SinglePlayerMenuController.settings = null;
        Assert.Empty(errors);
    }

    /// <summary>
    /// Makes an AI driver definition; the tests use difficulties 0, 0.1, 0.9 and 1.
    /// </summary>
    static AIDef Driver(float difficulty)
    {
        var def = ScriptableObject.CreateInstance<AIDef>();
        def.difficulty = difficulty;
        return def;
    }

    static CareerLevelDef Level(GameType type, params float[] bots)
    {
        // careerLevel is static, so it is cleared again in Dispose; every level has one lap, no
        // ghosts and one opponent for each difficulty given.
        var level = GameManager.careerLevel = ScriptableObject.CreateInstance<CareerLevelDef>();
        level.gameType = type;
        level.lapCount = 1;
        level.ghosts = new List<TextAsset>();
        level.opponents = bots.Select(Driver).ToList();
        return level;
    }

    // The player's hands on the wheel: the kart's own driver, on the racing line.
    static LapCheck Load(GameType type)
    {
        LevelManager.Instance.Load(TestTrack.Id, type);
        // The one frame lets the loaded scene spawn the karts before the player's kart is asked
        // for.
        StandIn.Frame();
        var me = GameHelper.Instance.GetPlayer().Kart;
        me.GetComponentInChildren<KartAIController>().aiDef = Driver(1f);
        me.GetComponent<KartInputController>().EnableAI(false);
        return me.GetComponent<LapCheck>();
    }

    static bool Reached(RaceState state, float seconds)
    {
        // This is false if the state is not reached within the given seconds of game time.
        return StandIn.RunUntil(() => RaceController.Instance.raceState == state, seconds);
    }

    [Fact]
    public void SingleRaceCountsLapsAndPlacesThenFakesTheBotsResults()
    {
        // Two bots and the player make three clients in the room.
        SinglePlayerMenuController.settings = new SinglePlayerMenuController.RaceSettings { botCount = 2 };
        // This is set on the shared kart before it wakes, so each bot's AI gets difficulty 0; Load
        // then gives the player's own kart difficulty 1.
        TestTrack.Managers(go => go.GetComponent<KartManager>().sharedKart.GetComponentInChildren<KartAIController>().aiDef = Driver(0f));
        var lap = Load(GameType.SINGLE_PLAYER);
        var room = GameHelper.Instance.GetRoom();
        var bots = room.Clients.Where(c => c.IsBot && c.Kart != null).ToList();
        Assert.Equal(2, bots.Count);
        var places = new List<int>();
        // Every new place is recorded, counted from 0, so [2, 1, 0] means last to first.
        lap.OnPositionChanged += places.Add;
        var lapText = Object.FindObjectOfType<LapDisplayController>().lapCount;
        // The display shows the current lap over the lap count.
        Assert.Equal("1/2", lapText.text);

        Assert.True(Reached(RaceState.COUNTDOWN, 8f));
        var grid = lap.transform.position;
        Assert.True(Reached(RaceState.RACE, 4f));
        // The kart must not move between the countdown and the start of the race.
        Assert.Equal(grid, lap.transform.position);
        Assert.True(StandIn.RunUntil(() => lap.GetCompletedLaps() == 1, 15f));
        // After the first completed lap the display shows the second lap.
        Assert.Equal("2/2", lapText.text);
        var finished = 0;
        Action onFinished = () => finished++;
        // The event is static, so the handler is removed in finally; the count checks that the
        // game reports finishing exactly once.
        GameHelper.OnGameFinished += onFinished;
        try
        {
            Assert.True(StandIn.RunUntil(() => room.IsFinished, 15f));
            var time = lap.GetPlayerResult().totalTime;
            // The bots never finish on the track, yet each gets a time in its client data between
            // the player's time and 20% more (for a 60 s player time, 60 to 72).
            Assert.All(bots, b => Assert.False(b.Kart.GetComponent<LapCheck>().GetPlayerResult().finished));
            Assert.All(bots, b => Assert.InRange(b.ClientData.GetValue<float>("time"), time, time * 1.2f));
            StandIn.Run(1f);
        }
        finally
        {
            GameHelper.OnGameFinished -= onFinished;
        }
        // From the back of the grid past both bots, on the racing line while they keep to the outside.
        Assert.Equal(new[] { 2, 1, 0 }, places);
        Assert.Equal(RaceState.FINISHED, RaceController.Instance.raceState);
        Assert.Equal(1, finished);
        var results = room.RoomData.GetValue<JArray>("results");
        // The results list places 1 to 3, and the first entry carries the player's own total time.
        Assert.Equal(new[] { 1, 2, 3 }, results.Select(r => (int)r["Position"]));
        Assert.Equal(lap.GetPlayerResult().totalTime, (float)results[0]["Time"]);
        var shown = Object.FindObjectOfType<ResultsController>();
        Assert.StartsWith("1. Player", shown.resultsText.text);
        shown.ContinueButton();
        StandIn.Run(0.2f);
        // Continue on the results leads back to the main menu within 0.2 s.
        Assert.True(LevelManager.Instance.IsMainmenu());
    }

    [Fact]
    public void TimeTrialEndsAfterItsLapsWhileOcclusionFollowsThePlayer()
    {
        Renderer[] r = null;
        TestTrack.Managers(laps: 1, scene: refs =>
        {
            // Four renderers. Segment i covers a third of the lap and lists only r[i] as visible,
            // and r[3] is in no segment.
            r = Enumerable.Range(0, 4).Select(i => (Renderer)new GameObject("R" + i).AddComponent<MeshRenderer>()).ToArray();
            var occlusion = refs.occlusionSegments = new GameObject("Occlusion").AddComponent<OcclusionSegmentListContainer>();
            occlusion.allRenderers = r.ToList();
            occlusion.occlusionSegments = Enumerable.Range(0, 3).Select(i => new OcclusionSegment { startPercent = i / 3f, endPercent = (i + 1) / 3f, visibleRenderers = { r[i] } }).ToList();
        });
        var lap = Load(GameType.TIME_TRIAL);
        var room = GameHelper.Instance.GetRoom();
        Assert.Single(room.Clients);
        var shown = new List<string>();
        Assert.True(StandIn.RunUntil(() =>
        {
            // The renderers' enabled flags as a string such as "1010"; only changes are recorded,
            // so shown is the sequence of distinct states.
            var state = string.Concat(r.Select(x => x.enabled ? "1" : "0"));
            if (shown.LastOrDefault() != state)
            {
                shown.Add(state);
            }
            return room.IsFinished;
        }, 30f));
        // Each third of the lap shows its renderer and the one just left; the fourth renderer is in none.
        Assert.Equal(new[] { "1111", "0010", "1010", "1100", "0110", "1010" }, shown);
        // With one lap, the room's single result time equals that lap's time.
        Assert.Equal(lap.GetPlayerResult().completedLaps.Single().GetLapTime(), (float)room.RoomData.GetValue<JArray>("results").Single()["Time"]);

        var sampler = SceneReferences.Instance.defaultSplineSampler;
        var spots = Object.FindObjectOfType<CameraPositionsGenerator>().positions;
        // The camera spots number between one per 100 and one per 50 units of spline length.
        Assert.InRange(spots.Count, (int)(sampler.SplineLength / 100), (int)(sampler.SplineLength / 50) + 1);
        // Each spot sits 10 (±0.5) above its nearest point on the spline.
        Assert.All(spots, s => Assert.InRange((s - Vector3.up * 10f - sampler.Project(s, 0, 1, true).GetPosition()).magnitude, 9.5f, 10.5f));
    }

    [Fact]
    public void BotsDriveTheirLanesByDifficultyAndCompleteALap()
    {
        // Difficulties 0.1 and 0.9; the lines below take karts[0] as the weak bot and karts[1] as
        // the skilled bot.
        Level(GameType.CAREER, 0.1f, 0.9f);
        TestTrack.Managers(laps: 1);
        Load(GameType.CAREER);
        var karts = GameHelper.Instance.GetRoom().Clients.Where(c => c.IsBot).Select(c => c.Kart.GetComponent<LapCheck>()).ToList();
        var sampler = SceneReferences.Instance.defaultSplineSampler;
        float[] inward = new float[2], offLane = new float[2];
        var frames = 0;
        Assert.True(Reached(RaceState.RACE, 12f));
        Assert.True(StandIn.RunUntil(() =>
        {
            for (int i = 0; i < 2; i++)
            {
                var p = karts[i].transform.position;
                var on = sampler.Project(p, 0, 1, true);
                // Positive when the bot is closer to Center than the spline point nearest to it;
                // the sum over frames becomes an average at the end.
                inward[i] += Vector3.Dot(p - on.GetPosition(), (TestTrack.Center - on.GetPosition()).normalized);
                // The distance from the bot to the point its lane controller gives for the same
                // spline position.
                offLane[i] += (karts[i].GetComponentInChildren<DrivingLaneController>().GetLane(on) - p).magnitude;
            }
            frames++;
            return karts.All(k => k.GetCompletedLaps() == 1);
        }, 20f));
        // The skilled bot keeps to the inner racing line, the weak one to the outside.
        Assert.True((inward[1] - inward[0]) / frames > 3f);
        // Both bots stay within 2.5 of their lane on average.
        Assert.All(offLane, d => Assert.InRange(d / frames, 0f, 2.5f));
        // At difficulty 1 and no side offset the lane passes through the recorded racing line.
        var path = SceneReferences.Instance.defaultSpline.GetComponentInChildren<AIPathDef>();
        Assert.All(path.points, p => Assert.InRange((path.GetAdjustedTarget(sampler.Evaluate(p.t), 1f, 0f) - p.position).magnitude, 0f, 0.1f));
    }

    // The kart's max speed is that of the speed upgrade saved with it.
    [Fact]
    public void TheSavedKartsSpeedUpgradeRaisesItsMaxSpeed()
    {
        TestTrack.Managers(laps: 1);
        // Upgrade level 5 is expected to give 35 × 1.1 = 38.5, and level 0 the base 35.
        foreach (var (level, max) in new[] { (5, 35f * 1.1f), (0, 35f) })
        {
            // The upgrade array is saved with the kart; only its first slot is set, and the
            // expected speeds tie that slot to max speed.
            User.Me.UserData["KART"] = PlayerDataHelper.GetKartJson("kart01", "", new[] { level, 0, 0, 0 });
            var kart = Load(GameType.TIME_TRIAL).GetComponent<KartPhysicsController>();
            float top = 0f;
            // A magnitude is never below zero, so the first term is always false; it only updates
            // top each frame while the wait runs to the end of the race.
            Assert.True(StandIn.RunUntil(() => (top = Mathf.Max(top, kart.GetVelocity().magnitude)) < 0f || RaceController.Instance.raceState == RaceState.FINISHED, 30f));
            Assert.InRange(top, max, max + 2f); // the top speed over the lap settles about 1.4 above the limit
        }
    }

    static T Item<T>(string name) where T : BaseCollectable
    {
        // Each item is a trigger with a rendered Model child (child 0) and a shadow that follows
        // it, and it is stored under its name for the assertions.
        var go = items[name] = new GameObject(name);
        new GameObject("Model").transform.SetParent(go.transform);
        go.transform.GetChild(0).gameObject.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>().isTrigger = true;
        var item = go.AddComponent<T>();
        item.shadow = new GameObject(name + "Shadow").AddComponent<SimpleShadowController>();
        item.shadow.targetTransform = go.transform;
        return item;
    }

    [Fact]
    public void TrackItemsAreKeptOrRemovedPerGameType()
    {
        TestTrack.Managers(scene: refs =>
        {
            foreach (var box in new[] { Item<ItemBoxController>("Box"), Item<ItemBoxController>("OwnBox") })
            {
                box.modelRoot = box.highlightRoot = box.transform.GetChild(0);
            }
            // Only this box carries its own item id, "rocket", the one weapon the managers define.
            items["OwnBox"].GetComponent<ItemBoxController>().overrideItemID = "rocket";
            Item<CoinController>("Coin").modelRoot = items["Coin"].transform.GetChild(0);
            Item<ClockItemController>("Clock").modelRoot = items["Clock"].transform.GetChild(0);
            (items["Drift"] = new GameObject("Drift")).AddComponent<DriftChallengeSurface>();
            // The scene's item manager shares its object with an ActionHandler.
            new GameObject("Items").AddComponent<VallaNex.ActionHandler>().gameObject.AddComponent<SceneItemManager>();
        });
        Level(GameType.CHALLENGE);
        // Box, box with its own item, coin, clock, drift surface: shown 1, hidden 0, destroyed blank.
        var kept = new Dictionary<GameType, string>
        {
            [GameType.SINGLE_PLAYER] = "101  ", [GameType.TIME_TRIAL] = "011  ", [GameType.CHALLENGE] = "0011 ", [GameType.DRIFT_CHALLENGE] = "001 1",
        };
        // Each type loads the track again, which runs the builder and Item again, so items always
        // holds the objects of the current load.
        foreach (var type in kept.Keys)
        {
            Load(type);
            StandIn.Run(0.1f);
            // A destroyed object shows as a blank, an inactive one as 0, and an active one as 1.
            Assert.Equal(kept[type], string.Concat(new[] { "Box", "OwnBox", "Coin", "Clock", "Drift" }.Select(n => items[n] == null ? " " : items[n].activeSelf ? "1" : "0")));
            // Only in time trial does the box with its own item keep its shadow shown.
            Assert.Equal(type == GameType.TIME_TRIAL, items["OwnBox"].GetComponent<ItemBoxController>().shadow.gameObject.activeSelf);
        }
    }

    [Fact]
    public void ChallengeClockEndsTheRaceAndOnlyItsOwnTimeIsAdded()
    {
        // The challenge clock starts at 2 s.
        Level(GameType.CHALLENGE).startTime = 2f;
        TestTrack.Managers();
        var lap = Load(GameType.CHALLENGE);
        var race = RaceController.Instance;
        // The intro is skipped, so the race starts after the countdown alone, at about 3 s of game
        // time.
        race.SkipIntro();
        Assert.True(Reached(RaceState.RACE, 3.5f));
        Assert.InRange(Time.time, 2.9f, 3.2f);
        // Time added for a different game type is ignored; only the 1 s for CHALLENGE counts, so
        // the 2 s clock becomes 3 s.
        race.AddChallengeTime(5f, GameType.DRIFT_CHALLENGE);
        race.AddChallengeTime(1f, GameType.CHALLENGE);
        Assert.True(StandIn.RunUntil(() => GameHelper.Instance.GetRoom().IsFinished, 5f));
        Assert.Equal(RaceState.FINISHED, race.raceState);
        Assert.Equal(0, lap.GetCompletedLaps());
        // The race ends when that clock runs out, about 3 s in, with no lap done.
        Assert.InRange(lap.GetPlayerResult().totalTime, 2.9f, 3.1f);
    }

    [Fact]
    public void AKartThatFallsInANoRespawnZoneIsPutBackAtItsNearerEnd()
    {
        // The zone runs from 0.9 round through the start line to 0.1, so it covers the spawn at t
        // = 0.985.
        TestTrack.Managers(scene: refs => new GameObject("NoRespawn").AddComponent<RespawnPreventionAreas>().zones =
            new List<NoRespawnZone> { new NoRespawnZone { start = 0.9f, end = 0.1f } });
        var lap = Load(GameType.TIME_TRIAL);
        StandIn.Run(0.5f);
        // Lifted 200 above the road, the kart must be reset. Its spline position is nearer the 0.9
        // end (0.085 away) than the 0.1 end (0.115 away), so it is expected at t = 0.9, 1 above
        // the road.
        lap.transform.position += Vector3.up * 200f;
        var edge = SceneReferences.Instance.defaultSplineSampler.Evaluate(0.9f).GetPosition() + Vector3.up;
        Assert.True(StandIn.RunUntil(() => (lap.transform.position - edge).magnitude < 0.5f, 4f));
        // The reset is not instant: it takes place only after 3.5 s of game time.
        Assert.True(Time.time > 3.5f);
    }

    [Fact]
    public void OnlyForwardCrossingsOfTheLineCountLaps()
    {
        TestTrack.Managers();
        Load(GameType.TIME_TRIAL);
        // The race is loaded again; the lap display unloaded with the first is no longer written.
        var gone = Object.FindObjectOfType<LapDisplayController>().lapCount;
        var lap = Load(GameType.TIME_TRIAL);
        // With physics off, the kart stays where the test places it.
        lap.GetComponent<KartPhysicsController>().enabled = false;
        RaceController.Instance.SkipIntro();
        Assert.True(Reached(RaceState.RACE, 3.5f));
        var sampler = SceneReferences.Instance.defaultSplineSampler;
        Action<float, float> drive = (from, to) =>
        {
            // Steps of 0.005 toward `to`, one 0.02 s frame each, until within 0.001. Values above
            // 1 go straight to Evaluate, so a move past t = 1 crosses the start line.
            for (float p = from; Math.Abs(p - to) > 0.001f; p += Math.Sign(to - from) * 0.005f)
            {
                lap.transform.position = sampler.Evaluate(p).GetPosition() + Vector3.up * 0.3f;
                StandIn.Frame(0.02f);
            }
        };
        // Forward across the line, back across it, then forward again: no lap may count.
        drive(0.96f, 1.03f);
        drive(1.03f, 0.97f);
        drive(0.97f, 1.03f);
        Assert.Equal(0, lap.GetCompletedLaps());
        // A full loop on from 1.03 completes exactly one lap.
        drive(1.03f, 2.03f);
        Assert.Equal(1, lap.GetCompletedLaps());
        Assert.Equal("1/2", gone.text);
    }
}
