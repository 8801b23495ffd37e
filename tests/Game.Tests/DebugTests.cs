using System;
using System.Linq;
using System.Text.RegularExpressions;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The stats overlay, the debug options and performance toggles, and the log console.
public class DebugTests : IDisposable
{
    public DebugTests()
    {
        StandIn.Reset();
        GameManager.gameType = GameType.SINGLE_PLAYER;
        GameManager.careerLevel = null;
    }

    public void Dispose()
    {
        StandIn.Reset();
        // The performance test turns kart collisions off, and this static flag would otherwise
        // stay off for later tests.
        KartCollisionManager.collisionEnabled = true;
    }

    /// <summary>
    /// Creates a named object under the parent, or at the scene root when the parent is null,
    /// keeping local placement.
    /// </summary>
    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent?.transform, false);
        return go;
    }

    // A race scene's objects that the toggles switch: TestTrack's kart with its visual parts, the HUD, the
    // combined colliders and meshes, the sky, the props and the minimap.
    static GameObject Race()
    {
        var prefab = TestTrack.KartPrefab();
        var model = Child(Child(prefab, "Character"), "Model");
        var receiver = Child(prefab, "ShadowReceiver");
        // Each wheel from the test track's kart gets tire, suspension and wheel-effect parts for
        // the wheel toggles to switch.
        foreach (var wheel in prefab.GetComponentsInChildren<WheelController>().Select(w => w.gameObject))
        {
            wheel.AddComponent<TireVisualController>();
            wheel.AddComponent<SuspensionVisualController>();
            wheel.AddComponent<WheelEffects2>();
        }
        // The first six entries of Parts are added straight to the kart, from the visual
        // controller to the material controller.
        Array.ForEach(Parts.Take(6).ToArray(), t => prefab.AddComponent(t));
        prefab.AddComponent<KartCharacterController>().characterRoot = model.transform;
        Child(prefab, "Sound").AddComponent<KartSoundController>();
        Child(prefab, "Shadow").AddComponent<SimpleKartShadowController>();
        Child(prefab, "CarShadow").AddComponent<CarShadowController>().shadowReceiver = receiver.transform;
        Child(prefab, "Name").AddComponent<PlayerNameController>();
        Child(prefab, "Smoke").AddComponent<ParticleSystem>();

        Array.ForEach(new[] { "HUDRoot", "SkyBox(Clone)", "Props" }, n => Child(null, n));
        Child(null, "Minimap").AddComponent<MinimapController>();
        Child(null, "Road").AddComponent<MeshCollider>();
        var colliders = Child(null, "Collider Combine Root");
        Child(colliders, "Wall").AddComponent<BoxCollider>();
        Child(colliders, "Fence").AddComponent<BoxCollider>();
        var meshes = Child(null, "Mesh Combine Root");
        var glass = new Material(Shader.Find("KartRacing/LightmapCustomTransparent"));
        var stone = new Material(Shader.Find("KartRacing/LightmapCustom"));
        // Two meshes share one transparent material and one uses an opaque one, so switching
        // transparent materials has a shared material to replace.
        foreach (var m in new[] { glass, glass, stone })
        {
            Child(meshes, "Mesh").AddComponent<MeshRenderer>().sharedMaterial = m;
        }
        var refs = Child(null, "SceneReferences").AddComponent<SceneReferences>();
        refs.driveZone = Child(null, "DriveZone").transform;
        refs.driveZone.localScale = new Vector3(50, 2, 50);

        var kart = UnityEngine.Object.Instantiate(prefab);
        kart.transform.position = new Vector3(3, 7, 4);
        return kart;
    }

    /// <summary>
    /// The behaviour types the performance panel's visual-controller toggle must disable; the test
    /// checks each of them on the kart.
    /// </summary>
    static readonly Type[] Parts = { typeof(KartVisualController), typeof(KartBatteryController), typeof(KartEffectsController), typeof(WeaponController), typeof(DamageController), typeof(KartMaterialController), typeof(KartResetController), typeof(MultiplayerCar), typeof(KartCharacterController), typeof(TireVisualController), typeof(SuspensionVisualController), typeof(WheelEffects2) };

    /// <summary>
    /// GameObject.Find skips inactive objects, so this reports whether an object of that name is
    /// both present and active.
    /// </summary>
    static bool On(string name) => GameObject.Find(name) != null;

    [Fact]
    public void OverlaySaysOfflineThenShowsFpsPingAndTrafficWhileConnected()
    {
        Stats stats = null;
        TestTrack.Managers(go =>
        {
            go.AddComponent<SocketHelper>();
            go.AddComponent<UnityThreadDispatcher>();
            stats = go.AddComponent<Stats>();
            stats.canvas = Child(null, "StatsCanvas");
            stats.info = Child(stats.canvas, "Info").AddComponent<TextMeshProUGUI>();
            stats.log = Child(Child(stats.canvas, "LogPanel"), "Log").AddComponent<TextMeshProUGUI>();
        });
        StandIn.Frame();
        // The overlay starts hidden. ToggleInfo shows it with the log panel still hidden, and it
        // reads OFFLINE while there is no connection.
        Assert.False(stats.canvas.activeSelf);
        SROptions.Current.ToggleInfo();
        StandIn.Frame();
        Assert.True(stats.canvas.activeSelf);
        Assert.False(stats.log.transform.parent.gameObject.activeSelf);
        Assert.Equal("OFFLINE", stats.info.text);
        SROptions.Current.ToggleLog();

        // The host starts with ports 0, and its actual TCP and UDP ports are read back after start
        // for the connect call.
        using var server = new GameServerHost(0, 0);
        server.Start();
        GameHelper.Instance.Connect(Hosts.MatchmakingHost, server.TcpPort, server.UdpPort, "kartgame", "debug");
        Assert.True(StandIn.RunUntil(() => GameHelper.Instance.netClient.Room.HasJoinedRoom, 20f));
        StandIn.Run(0.5f);
        var n = @"[\d.,]+";
        // The info line is one tab-separated row. The groups capture the packets per second in and
        // out, and both must be above zero while connected.
        var shown = Regex.Match(stats.info.text, $@"^FPS: 60\tPing: \d+\tMaster: True\tTime: {n}\tData in: {n}kB/s \(({n}) pak/s\)\tData out: {n}kB/s \(({n}) pak/s\)$");
        Assert.True(shown.Success, stats.info.text);
        Assert.True(double.Parse(shown.Groups[1].Value) > 0 && double.Parse(shown.Groups[2].Value) > 0, stats.info.text);
        Assert.True(stats.log.transform.parent.gameObject.activeSelf);
        Assert.Contains("GameHelper OnConnected Tcp", stats.log.text);
        // The start time is logged once, however often the room data changes after it.
        GameHelper.Instance.UpdateRoomData("startTime", 5);
        GameHelper.Instance.UpdateRoomData("lap", 1);
        Assert.Single(Regex.Matches(stats.log.text, "StartTime: 5<"));

        GameHelper.Instance.Disconnect();
        Assert.True(StandIn.RunUntil(() => stats.log.text.Contains("GameHelper Disconnected"), 20f));
        // Disconnecting returns the overlay to OFFLINE, and a second ToggleInfo hides it again.
        Assert.Equal("OFFLINE", stats.info.text);
        SROptions.Current.ToggleInfo();
        StandIn.Frame();
        Assert.False(stats.canvas.activeSelf);
        Assert.Empty(StandIn.Errors);

        // While the overlay is hidden nothing asks for the figures: a sample past the window goes as the next comes.
        var counter = new StatCounter(0.05f);
        counter.AddValue(1);
        System.Threading.Thread.Sleep(100);
        counter.AddValue(1);
        Assert.Single((System.Collections.IList)typeof(StatCounter).GetField("values", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(counter));
    }

    [Fact]
    public void OptionsTogglesSwitchTheirObjectsOffAndOn()
    {
        TestTrack.Managers();
        var kart = Race();
        GameHelper.Instance.GetPlayer().Kart = kart;
        var o = SROptions.Current;
        var character = kart.GetComponent<KartCharacterController>();
        var effects = kart.GetComponentsInChildren<WheelEffects2>();
        var meshes = GameObject.Find("Mesh Combine Root").GetComponentsInChildren<MeshRenderer>();
        var glass = meshes[0].sharedMaterial;
        // The first pass switches everything off and the second switches it back on, and both
        // states are checked by name and by enabled flags.
        foreach (var on in new[] { false, true })
        {
            o.ToggleUI();
            o.ToggleNametags();
            o.TogleColliders();
            o.ToggleSkybox();
            o.ToggleShadows();
            o.ToggleCharacters();
            o.ToggleKartSounds();
            o.ToggleWheelEffects();
            o.ToggleMinimap();
            Assert.All(new[] { "HUDRoot", "Name", "Wall", "Fence", "SkyBox(Clone)", "Shadow", "CarShadow", "ShadowReceiver", "Model", "Sound", "Minimap" }, n => Assert.True(On(n) == on, n));
            Assert.Equal(on, character.enabled);
            Assert.All(effects, e => Assert.Equal(on, e.enabled));
            // With the track colliders off, a ground box stands in, its top at the kart's height.
            var box = GameObject.Find("BigBox");
            // The ground box exists only while the colliders are off. Its top is checked against
            // the kart's height of 7 to three places.
            Assert.Equal(on, box == null);
            if (!on)
            {
                Assert.Equal(7f, box.GetComponent<BoxCollider>().bounds.max.y, 3);
            }
        }

        o.SwitchTransparentMaterials();
        // Both transparent meshes now share an opaque material. The original transparent material
        // keeps its shader, so the switch replaces the material rather than changing it.
        Assert.Same(meshes[0].sharedMaterial, meshes[1].sharedMaterial);
        Assert.Equal("KartRacing/LightmapCustom", meshes[0].sharedMaterial.shader.name);
        Assert.Equal("KartRacing/LightmapCustomTransparent", glass.shader.name);
        o.DisableParticles();
        Assert.False(On("Smoke"));
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void PerformanceTogglesSwitchOffTheRaceObjects()
    {
        var kart = Race();
        var panel = Child(null, "PerformanceDebug").AddComponent<GamePerformanceDebug>();
        // The panel starts active, so the first toggle hides it and the second shows it again.
        panel.ToggleOpen();
        Assert.False(panel.gameObject.activeSelf);
        panel.ToggleOpen();
        Assert.True(panel.gameObject.activeSelf);

        panel.ToggleUI();
        panel.ToggleAI();
        panel.ToggleRaycast();
        panel.ToggleVisualControllers();
        panel.ToggleProps();
        panel.ToggleShadows(false);
        panel.ToggleColliders(false);
        panel.ToggleCharacters();

        Assert.All(new[] { "HUDRoot", "Props", "Name", "Sound", "Shadow", "CarShadow", "Model" }, n => Assert.False(On(n), n));
        Assert.False(kart.GetComponentInChildren<KartAIController>().IsAIActive());
        Assert.All(kart.GetComponentsInChildren<Behaviour>().Where(b => Parts.Contains(b.GetType())), b => Assert.False(b.enabled, b.GetType().Name));
        // The collider toggle disables the boxes under the collider combine root but leaves the
        // road's mesh collider on, and it also turns kart collisions off.
        Assert.All(new[] { "Wall", "Fence" }, n => Assert.False(GameObject.Find(n).GetComponent<BoxCollider>().enabled));
        Assert.True(GameObject.Find("Road").GetComponent<MeshCollider>().enabled);
        Assert.False(KartCollisionManager.collisionEnabled);
        // The HUD and the props toggle back on at the second press.
        panel.ToggleUI();
        panel.ToggleProps();
        Assert.True(On("HUDRoot") && On("Props"));
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void LoggedLinesReachTheReceiverTheConsoleRowsAndTheReporter()
    {
        var receiver = Child(null, "LogReceiver").AddComponent<LogReceiverCore>();
        var console = NewConsole(receiver);
        var reporter = Child(null, "Reporter").AddComponent<Reporter>();
        reporter.gameObject.AddComponent<ReporterGUI>();
        var batches = 0;
        Action onLogs = () => batches++;
        // The count is kept by a static event, so it is unsubscribed in finally; a failing log
        // step would otherwise leave the handler attached for later tests.
        LogReceiverCore.OnLogsReceived += onLogs;
        try
        {
            Debug.Log("first");
            Debug.LogWarning("second");
            Debug.LogError("third");
            StandIn.Frame();
        }
        finally
        {
            LogReceiverCore.OnLogsReceived -= onLogs;
        }
        // Three lines logged in one frame arrive as one batch.
        Assert.Equal(1, batches);
        Assert.Equal(new[] { "first", "second", "third" }, receiver.GetLogs().Select(l => l.message));
        Assert.Equal(new[] { LogType.Log, LogType.Warning, LogType.Error }, receiver.GetLogs().Select(l => l.type));
        var rows = Rows(console);
        Assert.Equal(new[] { "first", "second", "third" }, rows.Select(r => r.GetComponentInChildren<Text>().text));
        // Rows alternate the console's even and odd colours, white then gray, by message index.
        Assert.Equal(new[] { Color.white, Color.gray, Color.white }, rows.Select(r => r.GetComponent<Image>().color));
        Assert.Equal(1, reporter.drawCount);
        Assert.Equal(reporter.logs.Count, reporter.lastDrawnLines);
    }

    /// <summary>
    /// After 40 lines the content is scrolled down by 120 units. The pool then holds 30 active rows
    /// starting at message 1. Each row is 50 units tall, so message 1 sits at y = -50 and gets the
    /// odd colour, gray. The content's height is the message count times 50.
    /// </summary>
    [Fact]
    public void ScrolledConsoleFillsItsPoolWithTheRowsInViewStripedByMessage()
    {
        var receiver = Child(null, "LogReceiver").AddComponent<LogReceiverCore>();
        var console = NewConsole(receiver);
        StandIn.Frame();
        // Before any line is logged the console shows no active rows.
        Assert.Empty(Rows(console));
        for (int i = 0; i < 40; i++)
        {
            Debug.Log("line " + i);
        }
        StandIn.Frame();
        var content = console.GetComponent<ScrollRect>().content;
        content.anchoredPosition = new Vector2(0, 120);
        StandIn.Frame();
        var rows = Rows(console);
        Assert.Equal(30, rows.Count);
        Assert.Equal(receiver.GetLogs().Skip(1).Take(30).Select(l => l.message), rows.Select(r => r.GetComponentInChildren<Text>().text));
        Assert.Equal(Color.gray, rows[0].GetComponent<Image>().color);
        Assert.Equal(-50f, rows[0].GetComponent<RectTransform>().anchoredPosition.y);
        Assert.Equal(receiver.GetLogs().Count * 50f, content.rect.height);
    }

    /// <summary>
    /// Builds the console inactive and activates it only after its content, receiver and colours
    /// are set. The content is anchored and pivoted at the top left and stretched across the width
    /// of the 720 by 500 view.
    /// </summary>
    static ConsoleViewController NewConsole(LogReceiverCore receiver)
    {
        var go = Child(null, "Console");
        go.SetActive(false);
        var content = Child(go, "Content").AddComponent<RectTransform>();
        content.pivot = content.anchorMin = new Vector2(0, 1);
        content.anchorMax = Vector2.one;
        go.AddComponent<ScrollRect>().content = content;
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(720, 500);
        var console = go.AddComponent<ConsoleViewController>();
        console.itemRoot = content;
        console.logReceiver = receiver;
        console.evenColor = Color.white;
        console.oddColor = Color.gray;
        go.SetActive(true);
        return console;
    }

    static System.Collections.Generic.List<GameObject> Rows(ConsoleViewController console)
    {
        // Counts only active children of the item root, so pooled rows that are hidden are left
        // out.
        return console.itemRoot.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeSelf).ToList();
    }
}
