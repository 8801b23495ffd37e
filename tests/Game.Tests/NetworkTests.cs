/*
 * Runs multiplayer over loopback against a real backend, a game server and, when a test needs one,
 * a matchmaking server. The engine side talks through the GameHelper singleton, A. The second
 * player, other, is a bare NetClient that the test drives directly. Sockets answer in real time,
 * so Wait polls by wall clock and Await hooks the static OnDataReceived event for one client's
 * messages. Room and Match put both clients together, the engine's client always first so it
 * becomes the room master. Start can rebuild the program with another server list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Multiplayer on loopback. The engine holds one GameHelper (a MonoSingleton): the other client is a plain NetClient.
public class NetworkTests : IDisposable
{
    readonly BackendServer backend = new BackendServer();
    /// <summary>
    /// Its TCP and UDP ports are read back from the host through Info, never assumed.
    /// </summary>
    readonly GameServerHost game = new GameServerHost(0, 0);
    /// <summary>
    /// Made only by Match or by a test that needs it, so Dispose checks for null.
    /// </summary>
    MatchmakingServer matchmaking;
    /// <summary>
    /// Moved between servers by Join; it always gets the fixed user 7777 after connecting.
    /// </summary>
    readonly NetClient other = new NetClient();

    public NetworkTests()
    {
        backend.Start();
        game.Start();
        Start(new List<GameServerInfo> { Info(game) });
    }

    // The program's start; its menu scene's ServerHelper asks for these servers after the login.
    void Start(List<GameServerInfo> servers)
    {
        // Must be set before the scene is built, because ServerHelper asks the backend for this
        // list after login.
        backend.GameServers = servers;
        StandIn.Reset();
        // gameType is static, and an earlier test may have left MULTIPLAYER.
        GameManager.gameType = GameType.SINGLE_PLAYER;
        MenuStateController.nextStart = "";
        StartScene.Build();
        // The network singletons are added after the start scene is built, all on one object.
        new GameObject("Network", typeof(SocketHelper), typeof(GameHelper), typeof(MatchmakingHelper), typeof(UnityThreadDispatcher));
        // Waits until settings are loaded into shared data and the default menu is open.
        Wait(() => Shared.Instance.Data.ContainsKey("Settings") && MenuStateController.Instance != null && MenuStateController.Instance.currentMenuState == "CAREER_MENU");
    }

    public void Dispose()
    {
        // The other client leaves before the servers it is connected to are disposed.
        other.Disconnect();
        StandIn.Reset();
        game.Dispose();
        matchmaking?.Dispose();
        backend.Dispose();
    }

    static GameServerInfo Info(GameServerHost host)
    {
        // The ID is derived from the TCP port, e.g. port 5000 gives "s5000", so hosts on different
        // ports get different IDs.
        return new GameServerInfo { Id = "s" + host.TcpPort, Host = "localhost", TcpPort = host.TcpPort, UdpPort = host.UdpPort };
    }

    static GameHelper A => GameHelper.Instance;

    // Sockets answer in real time: wait up to 30 s of it, however many frames that takes.
    static void Wait(Func<bool> condition)
    {
        // Each RunUntil call runs up to 1 s of engine time. The loop repeats until the condition
        // holds or 30 s of wall time pass, and the final assert fails if it still does not hold.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!StandIn.RunUntil(condition, 1f) && DateTime.UtcNow < until)
        {
        }
        Assert.True(condition());
    }

    static string Popup()
    {
        // Returns null when no popup is open; otherwise the first popup's content text.
        return PopupManager.Instance.popupRoot.GetComponentsInChildren<PopupController>().FirstOrDefault()?.content.text;
    }

    static Message Await(NetClient client, Func<Message, bool> match)
    {
        Message got = null;
        // Messages from other clients, or ones that fail match, leave got unchanged. The handler
        // comes off after the wait, so the result is the latest match seen until then.
        Action<NetClient, ProtocolType, Message> handler = (c, p, m) => got = c == client && match(m) ? m : got;
        NetClient.OnDataReceived += handler;
        Wait(() => got != null);
        NetClient.OnDataReceived -= handler;
        return got;
    }

    void Join(int port, string project, string room)
    {
        // Disconnecting first lets Join be called again, to move the client from the matchmaking
        // queue to a game room.
        other.Disconnect();
        other.Connect("localhost", port, project, room);
        other.Me.SetUser(new User { Id = 7777, Username = "Rival" });
    }

    // Both clients in one room, the game's client first: it is the master.
    void Room(string name)
    {
        // The engine's client joins and is waited for before the other connects, so it is first in
        // the room and becomes master.
        A.Connect("localhost", game.TcpPort, 0, "kartgame", name);
        Wait(() => A.netClient.Room.HasJoinedRoom);
        Join(game.TcpPort, "kartgame", name);
        // Waits until both sides see two clients, so neither acts on a stale room.
        Wait(() => A.GetRoom().Clients.Count == 2 && other.Room.Clients.Count == 2);
    }

    // Both clients through matchmaking; the game's client joins the matched room first.
    MatchmakingResult Match()
    {
        if (matchmaking == null)
        {
            // A matchmaking server on port 6001 is made once per test and given the backend's
            // server list.
            matchmaking = new MatchmakingServer(6001, backend.GameServers);
            matchmaking.Start();
        }
        // Matchmaking needs a chosen server, so the pings must have finished first.
        Wait(() => ServerHelper.Instance.BestServer != null);
        // Opening the MATCHMAKING state makes the engine's client join the queue.
        MenuStateController.Instance.OpenMenu("MATCHMAKING");
        Join(6001, "kartmm", "queue");
        // The result arrives as JSON under "Matchmaking" in a message to the other client.
        var result = Await(other, m => m.Json?.ContainsKey("Matchmaking") == true).Json["Matchmaking"].ToObject<MatchmakingResult>();
        // The engine's client moves to the matched room on its own and is waited for first, so it
        // is master there.
        Wait(() => A.netClient.Room.HasJoinedRoom && A.GetRoom().Name == result.Game.Room);
        Join(result.Game.TcpPort, "kartgame", result.Game.Room);
        Wait(() => A.GetRoom().Clients.Count == 2);
        return result;
    }

    [Fact]
    public void ServersComeFromTheBackendArePingedAndTheBestIsChosen()
    {
        using (var second = new GameServerHost(0, 0))
        using (var closed = new GameServerHost(0, 0))
        {
            second.Start();
            closed.Start();
            // Stopped right after starting, so nothing answers on its ports.
            closed.Stop();
            Start(new List<GameServerInfo>());
            var helper = ServerHelper.Instance;
            StandIn.Run(1f);
            // Started with an empty list, the helper has no servers after a second.
            Assert.Empty(helper.Servers);
            // The backend's list changes after start; the wait below shows the helper picks it up.
            backend.GameServers = new List<GameServerInfo> { Info(game), Info(closed), Info(second) };
            // The two reachable servers finish pinging, while the closed one never does.
            Wait(() => helper.Servers.Count == 3 && helper.Servers[0].IsDone && helper.Servers[2].IsDone);
            Assert.False(helper.Servers[1].IsDone);
            // Each finished server keeps three latencies, all between 0 and 1 second.
            Assert.All(helper.Servers.Where(s => s.IsDone), s => Assert.Equal(3, s.LatencyHistory.Count(l => l > 0 && l < 1)));
            // The best server is the finished one with the lowest minimum latency.
            Assert.Same(helper.Servers.Where(s => s.IsDone).OrderBy(s => s.LatencyHistory.Min()).First(), helper.BestServer);

            // A server still pinging (the closed one) is left out of the pings that matchmaking gets.
            Assert.NotEqual(closed.TcpPort, Match().Game.TcpPort);
        }
    }

    [Fact]
    public void MatchmakingFindsAMatchAndTheLobbyShowsThePlayers()
    {
        var display = MatchmakingDisplayController.Instance;
        Wait(() => ServerHelper.Instance.BestServer != null);
        matchmaking = new MatchmakingServer(6001, backend.GameServers);
        matchmaking.Start();

        // The MULTIPLAYER tab's link to the lobby enters matchmaking; leaving the lobby while queued cancels it.
        var link = new GameObject("Link").AddComponent<MenuLink>();
        link.menuState = "MATCHMAKING";
        link.ActivateLink();
        // Entering the lobby connects the matchmaking client and shows the lobby display.
        Wait(() => MatchmakingHelper.Instance.netClient.IsConnected(ProtocolType.Tcp) && display.displayRoot.activeSelf);
        MenuStateController.Instance.OpenMenu("MULTIPLAYER");
        // Going back to MULTIPLAYER while queued drops the matchmaking connection.
        Wait(() => !MatchmakingHelper.Instance.netClient.IsConnected(ProtocolType.Tcp));

        var result = Match();
        // Only one game server is listed, so the match must use its ports.
        Assert.Equal(new[] { game.TcpPort, game.UdpPort }, new[] { result.Game.TcpPort, result.Game.UdpPort });
        // IDs are sorted, so the order of clients in the result does not matter.
        Assert.Equal(new[] { 7777, User.Me.Id }.OrderBy(i => i), result.Clients.Select(u => u.Id).OrderBy(i => i));
        // The matchmaking client is disconnected once the match is found.
        Assert.False(MatchmakingHelper.Instance.netClient.IsConnected(ProtocolType.Tcp));
        var names = display.spawnPointsRoot.GetComponentsInChildren<PlayerNameController>().Select(n => n.playerNameTextNormal.text);
        // Names are read in spawn point order: the local user first, then the rival.
        Assert.Equal(new[] { User.Me.Username, "Rival" }, names);
    }

    [Fact]
    public void ALeavingPlayersModelGoesWhenANewPlayerTakesItsSlotDuringTheLeave()
    {
        Room("lobby");
        // The second spawn slot holds the other player's model.
        var slot = MatchmakingDisplayController.Instance.spawnPointsRoot.GetChild(1);
        // Short frames: the new player joins within the leave animation's 0.65 s.
        other.Disconnect();
        // Frames of 0.0001 s keep the leave animation running while the new player joins.
        Assert.True(StandIn.RunUntil(() => A.GetRoom().Clients.Count == 1, 0.3f, 0.0001f));
        Join(game.TcpPort, "kartgame", "lobby");
        // Both the leaving model and the new one are in the slot at the same time. After a second
        // only one remains.
        Assert.True(StandIn.RunUntil(() => slot.childCount == 2, 0.3f, 0.0001f));
        StandIn.Run(1f);
        Assert.Equal(1, slot.childCount);
    }

    [Fact]
    public void StressClientKeepsEnteringMatchmaking()
    {
        matchmaking = new MatchmakingServer(6001, backend.GameServers);
        matchmaking.Start();
        Wait(() => ServerHelper.Instance.BestServer != null);
        // Made in the start scene ("stress" argument), it lives on when a scene loads.
        new GameObject("StressTest").AddComponent<StressTestClient>();
        LevelManager.Instance.LoadMenu();
        Wait(() => MatchmakingHelper.Instance.netClient.IsConnected(ProtocolType.Tcp));
        // After a forced disconnect the stress client reconnects by itself.
        MatchmakingHelper.Instance.Disconnect();
        Wait(() => !MatchmakingHelper.Instance.netClient.IsConnected(ProtocolType.Tcp));
        Wait(() => MatchmakingHelper.Instance.netClient.IsConnected(ProtocolType.Tcp));
    }

    [Fact]
    public void MatchedClientsShareTheRoomAndTheMasterLoadsTheLevel()
    {
        var result = Match();
        // Only the master loads the scene named in the match result, and the game type becomes
        // MULTIPLAYER.
        Wait(() => SceneManager.GetActiveScene().name == result.Game.Scene);
        Assert.Equal(GameType.MULTIPLAYER, GameManager.gameType);
        // spawnOrder in the room data holds both player IDs; compared sorted, and mirrored to the
        // other client.
        var order = A.GetRoom().RoomData["spawnOrder"];
        Assert.Equal(new[] { A.GetPlayer().ID, other.Me.ID }, order.ToObject<uint[]>().OrderBy(i => i));
        Wait(() => JToken.DeepEquals(order, other.Room.RoomData["spawnOrder"]));

        // Client data set on either side reaches the other.
        A.UpdateClientData("kart", "kart02");
        other.UpdateClientData("kart", "kart03");
        Wait(() => (string)other.Room.GetPlayer(A.GetPlayer().ID).ClientData["kart"] == "kart02" &&
                   (string)A.GetRoom().GetPlayer(other.Me.ID).ClientData["kart"] == "kart03");
        Assert.False(other.Me.IsMaster);
        // When the master leaves, the remaining client becomes master.
        A.Disconnect();
        Wait(() => other.Me.IsMaster && other.Room.Clients.Count == 1);
    }

    [Fact]
    public void ItemStatesAndRpcsReachTheOtherClientInTheSameSceneOnly()
    {
        Room("relay");
        var me = A.GetPlayer();
        // An update of 0.1 s equals SendInterval, so one send happens. The relay data is the owner
        // ID, the item ID as an 8-byte long, then GetBytes' output.
        new PlayerItem { ItemId = 5, Owner = me, ControlledByOwner = true, SendsData = true, SendInterval = 0.1f, GetBytes = () => new byte[] { 1, 2 } }.Update(0.1f);
        var relay = Await(other, m => m.IsRelay);
        Assert.Equal(NetUtils.Concat(BitConverter.GetBytes(me.ID), BitConverter.GetBytes(5L), new byte[] { 1, 2 }), relay.Data);

        byte[] state = null;
        // Incoming relay data goes to the sender's item with that ID. OnReceiveData gets the whole
        // data and an offset, and skipping to the offset leaves the payload { 3, 4 }.
        A.GetRoom().GetPlayer(other.Me.ID).PlayerItems[9] = new PlayerItem { ItemId = 9, OnReceiveData = (d, i) => state = d.Skip(i).ToArray() };
        var packet = new Message(NetUtils.Concat(BitConverter.GetBytes(9L), new byte[] { 3, 4 }), Message.Type.RelayPacket);
        // The sender's client ID is added so the receiver can find the sending player.
        packet.AddClientId(other.Me.ID);
        other.Send(packet);
        Wait(() => state != null);
        Assert.Equal(new byte[] { 3, 4 }, state);

        // This RPC is created while the menu scene is active and sent only after Track01 loads.
        // The asserts show it is ignored, while the same RPC made in Track01 destroys item 3.
        var stale = RPCHelper.CreateRPC("DestroyItem", (short)2);
        LevelManager.Instance.Load("Track01", GameType.MULTIPLAYER);
        Wait(() => SceneManager.GetActiveScene().name == "Track01");
        var items = new short[] { 2, 3 }.Select(id => { var item = new GameObject("Item").AddComponent<ObjectIDController>(); item.objectID = id; return item; }).ToArray();
        new GameObject("Destroyables").AddComponent<DestroyableItemsManager>();
        other.Send(stale);
        other.Send(RPCHelper.CreateRPC("DestroyItem", (short)3));
        // Both RPCs are sent in order, so once item 3 is gone the first one has been handled too.
        Wait(() => items[1] == null);
        Assert.True(items[0] != null);
    }

    // In a race on TestTrack (RaceTests.cs): the rival's kart pose, its rocket's spawn and the rocket's lock on me.
    [Fact]
    public void TheRivalsKartPoseAndRocketLockReachTheRace()
    {
        var weapon = ScriptableObject.CreateInstance<WeaponDef>();
        var prefab = weapon.itemPrefab = StandIn.Prefab("ROCKET");
        prefab.AddComponent<InterpolateData>();
        prefab.AddComponent<RocketController>().model = prefab.transform;
        var go = new GameObject("RaceManagers");
        // The object stays inactive while the managers get their weapon and kart, so their Awake
        // runs only after both are set.
        go.SetActive(false);
        go.AddComponent<WeaponManager>().weapons.Add(weapon);
        var karts = go.AddComponent<KartManager>();
        karts.sharedKart = TestTrack.KartPrefab();
        karts.karts.Add(StandIn.Prefab("kart01").AddComponent<KartDef>());
        karts.karts[0].kartID = "kart01";
        go.SetActive(true);
        LevelManager.Instance.Levels.Add(new TrackDef { trackID = TestTrack.Id });
        var lockOn = new GameObject("Locked");
        // Loading the test track's ID builds it with one kart and adds a lock controller whose
        // indicator is lockOn.
        StandIn.RegisterScene(TestTrack.Id, () =>
        {
            TestTrack.Build(1);
            (UIController.Instance.targetLockController = new GameObject("Lock").AddComponent<TargetLockController>()).lockIndicator = lockOn;
        });
        Room("race");
        LevelManager.Instance.Load(TestTrack.Id, GameType.MULTIPLAYER);
        var rival = A.GetRoom().GetPlayer(other.Me.ID);
        Wait(() => rival.Kart != null);

        var pose = new byte[28];
        // Seven floats, 28 bytes: position (1, 2, 3) and rotation (0, 0.6, 0, 0.8) as x, y, z, w,
        // a unit quaternion.
        Buffer.BlockCopy(new[] { 1f, 2f, 3f, 0f, 0.6f, 0f, 0.8f }, 0, pose, 0, 28);
        // The player item ID makes the packet a pose for the rival's kart, which takes it as its
        // interpolation target.
        var packet = new Message(NetUtils.Concat(BitConverter.GetBytes((long)ItemIDs.Player), pose), Message.Type.RelayPacket);
        packet.AddClientId(other.Me.ID);
        other.Send(packet);
        var data = rival.Kart.GetComponent<InterpolateData>();
        Wait(() => data.interpolatePositionTo == new Vector3(1f, 2f, 3f));
        Assert.Equal(new Quaternion(0f, 0.6f, 0f, 0.8f), data.interpolateRotationTo);

        other.Send(RPCHelper.CreateRPC("SpawnItem", other.Me.ID, (ushort)1, (ushort)0, 0f, 1f, 0f, 0f, 0f, 0f, 1f));
        RocketController rocket = null;
        Wait(() => (rocket = GameObject.FindObjectOfType<RocketController>()) != null);
        // Deactivated first, so seeing it active proves the SetTarget RPC turned it on.
        lockOn.SetActive(false);
        // The lock time is given as server time one second ahead.
        other.Send(RPCHelper.CreateRPC("SetTarget", rocket.itemId, A.GetPlayer().ID, A.ServerTimeTcp + 1d));
        Wait(() => lockOn.activeSelf);
    }

    [Fact]
    public void PingsGiveTcpAndUdpLatencyAndServerTime()
    {
        A.Connect("localhost", game.TcpPort, game.UdpPort, "kartgame", "pings");
        Wait(() => A.netClient.GetPing(ProtocolType.Tcp) != null && A.netClient.GetPing(ProtocolType.Udp) != null);
        foreach (var protocol in new[] { ProtocolType.Tcp, ProtocolType.Udp })
        {
            var ping = A.netClient.GetPing(protocol);
            // On loopback both pings must be under 0.5 s, and the reported server time within 0.5
            // s of the local clock.
            Assert.InRange(ping.Latency, 0, 0.5);
            Assert.InRange(ping.RealServerTime - NetUtils.TimestampSeconds(), -0.5, 0.5);
        }
        Assert.InRange(A.ServerTimeTcp - NetUtils.TimestampSeconds(), -0.5, 0.5);
    }

    [Fact]
    public void RefusedKickedOrDroppedClientsGetAPopupAndTheMenu()
    {
        // The game server refuses a client with the kartmm project. The engine shows DISCONNECTED!
        // and drops TCP.
        A.Connect("localhost", game.TcpPort, 0, "kartmm", "refused");
        Wait(() => Popup() == "DISCONNECTED!" && !A.netClient.IsConnected(ProtocolType.Tcp));

        Room("kick");
        // A master kick reaches the other client as a JSON "Kicked" flag and removes it from the
        // room.
        A.KickPlayer(other.Me.ID);
        Await(other, m => m.Json?.Value<bool>("Kicked") == true);
        Wait(() => A.GetRoom().Clients.Count == 1);

        A.Disconnect();
        // With A gone the other client rejoins alone and becomes master, so it can kick A.
        other.JoinRoom();
        Wait(() => other.Me.IsMaster);
        A.Connect("localhost", game.TcpPort, 0, "kartgame", "kick");
        Wait(() => other.Room.Clients.Count == 2);
        LevelManager.Instance.Load("Track01", GameType.MULTIPLAYER);
        Wait(() => SceneManager.GetActiveScene().name == "Track01");
        // Kicked during a level, A returns to the menu on MULTIPLAYER, disconnected and with a
        // kick popup.
        other.Send(new Message(new JObject { ["Kick"] = A.GetPlayer().ID }, Message.Type.CommandPacket));
        Wait(() => SceneManager.GetActiveScene().name == "mainmenu" && MenuStateController.Instance.currentMenuState != "");
        StandIn.Run(1f);
        Assert.Equal("MULTIPLAYER", MenuStateController.Instance.currentMenuState);
        Assert.False(A.netClient.IsConnected(ProtocolType.Tcp));
        Assert.Equal("YOU WERE KICKED FROM THE ROOM.", Popup());

        A.Connect("localhost", game.TcpPort, 0, "kartgame", "drop");
        Wait(() => A.netClient.Room.HasJoinedRoom);
        LevelManager.Instance.Load("Track01", GameType.MULTIPLAYER);
        Wait(() => SceneManager.GetActiveScene().name == "Track01");
        // Stopping the game server during a level sends A back to the menu with DISCONNECTED!.
        game.Stop();
        Wait(() => SceneManager.GetActiveScene().name == "mainmenu" && Popup() == "DISCONNECTED!");
    }

    [Fact]
    public void TwoClientsAgreeOneRaceStartTime()
    {
        Room("race");
        GameManager.gameType = GameType.MULTIPLAYER;
        // No intro and a 0.3 s countdown keep the test short.
        var start = new RaceStartHelper { IntroTime = 0f, CountdownTime = 0.3f };
        start.Init();
        // Only the other client is marked ready here; A's own isReady is set by the helper, as
        // asserted below.
        other.UpdateClientData("isReady", true);
        Wait(() => { start.Update(); return start.CanStartCountdown; });
        Wait(() => other.Room.RoomData.ContainsKey("startTime"));
        // The start time written into the room data is the same one the helper counts down to.
        Assert.Equal(start.StartAt, (double)other.Room.RoomData["startTime"]);
        Assert.True(other.Room.GetPlayer(A.GetPlayer().ID).ClientData.Value<bool>("isReady"));
        Wait(() => { start.Update(); return start.CanStartRace; });
        // The race start is reached on the server's clock as the other client sees it.
        Wait(() => other.GetPing(ProtocolType.Tcp).RealServerTime >= start.StartAt);
    }

    [Fact]
    public void MessagesAreCutWholeFromTheStreamAndTheRestIsKept()
    {
        var messages = new[] { new Message(new JObject { ["a"] = 1 }, Message.Type.CommandPacket), new Message(new byte[] { 9 }, Message.Type.RelayPacket), new Message(new byte[] { 7, 6 }, Message.Type.PingPacket) };
        var wire = messages.SelectMany(m => { m.CompressData(); return m.Data; }).ToArray();
        var stream = new MemoryStream();
        // All but the last byte is written, so the third message is incomplete.
        stream.Write(wire, 0, wire.Length - 1);
        // The two whole messages are cut out and returned; the incomplete rest stays in the
        // stream.
        var first = Message.GetMultiplayerPackets(ref stream);
        Assert.Equal(1, (int)first[0].Json["a"]);
        Assert.True(first[1].IsRelay && first[1].Data.Single() == 9 && first.Count == 2);
        stream.Write(wire, wire.Length - 1, 1);
        // With the last byte added the third message parses whole, and the stream is left empty.
        var last = Message.GetMultiplayerPackets(ref stream).Single();
        Assert.True(last.IsPing);
        Assert.Equal(new byte[] { 7, 6 }, last.Data);
        Assert.Equal(0, stream.Length);
    }
}
