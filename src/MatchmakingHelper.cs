/*
 * Runs the matchmaking connection. Entering the matchmaking menu connects to the matchmaking
 * server, and once TCP is up the join request is sent with measured server pings. Incoming results
 * are stored until one reports a found match; then the wait time is recorded, the room name kept,
 * OnMatchFound raised and this connection dropped. Each frame, once the game room has every
 * expected player and a spawn order, OnAllPlayersJoined fires and the stored result is cleared.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;

public class MatchmakingHelper : NetHelper<MatchmakingHelper>
{
    DateTime connectTime;
    public static event Action OnJoinedMatchmaking;
    public static event Action<MatchmakingResult> OnMatchFound;
    public static event Action<MatchmakingResult> OnAllPlayersJoined;

    /// <summary>
    /// Set to null by the back button, by Connect, and after OnAllPlayersJoined fires.
    /// </summary>
    public MatchmakingResult latestResult { get; private set; }

    public string MatchmakingRoom { get; private set; }

    /// <summary>
    /// True while GameHelper's current room is the matched room.
    /// </summary>
    public bool IsMatchmaking => !string.IsNullOrEmpty(MatchmakingRoom) && GameHelper.Instance.GetRoom().Name == MatchmakingRoom;

    public bool IsMatchFound => latestResult != null && latestResult.Game != null && latestResult.Game.MatchFound;

    public override void OnAwake()
    {
        base.OnAwake();
        MenuStateController.OnBackButton += OnBackButton;
        MenuStateController.OnMenuStateChanged += OnMenuStateChanged;
        MatchmakingDisplayController.OnCancelMatchmaking += Disconnect;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        Disconnect();
        MenuStateController.OnBackButton -= OnBackButton;
        MenuStateController.OnMenuStateChanged -= OnMenuStateChanged;
        MatchmakingDisplayController.OnCancelMatchmaking -= Disconnect;
    }

    void OnBackButton(string menuState)
    {
        latestResult = null;
    }

    // Opening the lobby state enters matchmaking; leaving it cancels (OnCancelMatchmaking).
    void OnMenuStateChanged(string state)
    {
        if (state == "MATCHMAKING")
        {
            Connect();
        }
    }


    public override void ThisConnected(ProtocolType protocolType)
    {
        if (protocolType == ProtocolType.Tcp)
        {
            JoinMatchmaking();
        }
    }

    /// <summary>
    /// A drop after a match is found is expected, since this connection is closed on purpose, so no
    /// error appears.
    /// </summary>
    public override void ThisDisconnected(bool graceful)
    {
        if (!graceful && !IsMatchFound)
        {
            PopupManager.Instance.ErrorPopup("Connection to matchmaking server failed", "Error");
            MenuStateController.Instance.OpenMenu("MULTIPLAYER");
        }
    }


    public override void ThisDataReceived(ProtocolType protocol, Message message)
    {
        if (message.IsPing)
        {
            return;
        }
        if (message.Json == null)
        {
            Debug.LogError("Matchmaking result json is NULL. Data: " + Extensions.ToString(message.Data, null));
            return;
        }
        // Once a match is found, later messages are ignored until the result is cleared.
        if (IsMatchFound)
        {
            return;
        }
        if (!message.Json.ContainsKey("Matchmaking"))
        {
            return;
        }

        latestResult = message.Json.GetValue<MatchmakingResult>("Matchmaking");
        Debug.Log(message.Json);
        if (IsMatchFound)
        {
            Debug.Log("Match found! Waiting for players...");
            // Wait time is measured from the timestamp taken in Connect.
            latestResult.matchmakingTime = (float)(DateTime.UtcNow - connectTime).TotalSeconds;
            MatchmakingRoom = latestResult.Game.Room;
            OnMatchFound?.Invoke(latestResult);
            Disconnect();
        }
    }

    /// <summary>
    /// The timestamp and the cleared result follow the Connect call, so the matchmaking wait starts
    /// from here.
    /// </summary>
    public void Connect()
    {
        Connect(Hosts.MatchmakingHost, 6001, 0, "kartmm", null, null);
        connectTime = DateTime.UtcNow;
        latestResult = null;
    }

    public override void ThisConnectionFailed(ProtocolType protocol)
    {
    }

    /// <summary>
    /// Checks in order that a match is found, the room exists, its name matches, all players have
    /// joined and the spawn order is set; it logs the first check that fails.
    /// </summary>
    public bool AllPlayersConnectedAndReady()
    {
        if (!IsMatchFound)
        {
            Debug.Log("IsMatchFound is false");
            return false;
        }

        if (!GameHelper.Instance.IsRoomReady())
        {
            Debug.Log("room is not ready");
            return false;
        }


        if (GameHelper.Instance.GetRoom().Name != latestResult.Game.Room)
        {
            Debug.Log("room name mismatch. " + GameHelper.Instance.GetRoom().Name + " != " + latestResult.Game.Room);
            return false;
        }

        if (!AllPlayersJoined())
        {
            Debug.Log("all players not joined");
            return false;
        }


        if (!GameHelper.Instance.IsSpawnOrderSet())
        {
            Debug.Log("spawn order is not set!");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Once the player has spent 15 in the room by TimeInRoom, AllPlayersJoined stops waiting for
    /// missing players.
    /// </summary>
    bool HasTimelimitReached()
    {
        var timelimit = 15;
        return GameHelper.Instance.GetRoom().TimeInRoom >= timelimit;
    }

    /// <summary>
    /// Needs an exact client count from shared settings (6 by default) and every matched user
    /// present by ID; with 5 of 6 in the room it returns false until the time limit passes.
    /// </summary>
    public bool AllPlayersJoined()
    {
        if (latestResult == null)
        {
            Debug.Log("latest results is null");
            return false;
        }

        if (!IsMatchFound)
        {
            Debug.Log("match is not found");
            return false;
        }

        if (HasTimelimitReached())
        {
            Debug.Log("Timelimit reached. Ignore missing players.");
            return true;
        }

        int expectedCount = Shared.Instance.Data.GetValue<JObject>("Settings").GetValue<JObject>("Matchmaking").GetValue<int>("PlayerCount", 6);

        var netClient = GameHelper.Instance.netClient;
        if (expectedCount != netClient.Room.Clients.Count())
        {
            return false;
        }

        foreach (var client in latestResult.Clients)
        {
            var roomUser = netClient.Room.GetUser(client.Id);
            if (roomUser == null)
            {
                Debug.Log("user not found: " + client.Id);
                return false;
            }
        }
        return true;
    }

    public override void Update()
    {
        base.Update();
        if (IsMatchFound && AllPlayersConnectedAndReady())
        {
            Debug.Log("All players joined. Send start game event..");
            OnAllPlayersJoined?.Invoke(latestResult);
            // Clearing the result makes IsMatchFound false, so the event fires only once.
            latestResult = null;
        }
    }

    public void JoinMatchmaking()
    {
        // Each finished server's best latency is converted to whole milliseconds, e.g. 0.0423 s
        // becomes 42, and the list is sorted fastest first.
        netClient.Me.ClientData["Pings"] = JArray.FromObject(
            ServerHelper.Instance.Servers
                .Where(srv => srv.IsDone)
                .Select(srv => new { host = srv.Host, id = srv.Id, ping = (int)(srv.LatencyHistory.Min() * 1000) }) // convert to ms
                .OrderBy(srv => srv.ping));


        JObject json = new JObject();
        json["project"] = netClient.projectId;
        // Device ID plus a new Guid gives every join request its own room name.
        json["Room"] = User.Me.DeviceId + Guid.NewGuid();
        json["ClientData"] = netClient.Me.ClientData.GetDiff();
        json["UniqueId"] = User.Me.DeviceId;

        netClient.Send(new Message(json, Message.Type.CommandPacket), ProtocolType.Tcp);

        Debug.Log("Join matchmaking...\n" + json);

        OnJoinedMatchmaking?.Invoke();
    }
}
