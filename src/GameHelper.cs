/*
 * Routes game state between a networked room and a locally built offline room. GetPlayer and
 * GetRoom return the net client's player and room while TCP is connected, or while a multiplayer
 * game is outside the main menu; otherwise they lazily fill an offline room with the local player,
 * bots and ghosts. Matchmaking events drive the online path: a found match connects to the game
 * server, and once all players have joined the race scene is loaded. Each frame Update checks
 * whether an offline race is over and, in the main menu, lets the master publish a spawn order.
 * Room and client data writes go to the server when connected and straight into local JSON
 * otherwise.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Net.Sockets;

public class GameHelper : NetHelper<GameHelper>
{
    #region
    private Player offlinePlayer = new Player(1);
    private Room offlineRoom = new Room("offlineRoom");

    /// <summary>
    /// The cached list is rebuilt only when the count of live karts changes, so a swap that keeps
    /// the same count reuses the old list until ClearKartCache empties it.
    /// </summary>
    List<LapCheck> _karts;
    public List<LapCheck> Karts
    {
        get
        {
            var roomKarts = GetCurrentRoomPlayers();
            if (_karts == null || _karts.Count != roomKarts.Count())
            {
                _karts = roomKarts.ToList();
            }
            return _karts;
        }
    }

    /// <summary>
    /// Keeps only clients that hold a Player item and maps each to the LapCheck on its kart;
    /// GetRoom may give the offline room, so this also covers bots and ghosts offline.
    /// </summary>
    IEnumerable<LapCheck> GetCurrentRoomPlayers()
    {
        var clients = GetRoom().Clients;
        var alive = clients.Where(c => c.PlayerItems.ContainsKey(ItemIDs.Player));
        return alive.Select(c => c.Kart.GetComponent<LapCheck>());
    }

    public void ClearKartCache()
    {
        _karts = null;
    }

    /// <summary>
    /// Raised by FinishGame after results are set, both when server room data reports the room
    /// finished and when an offline race ends.
    /// </summary>
    public static event Action OnGameFinished;
    #endregion

    /// <summary>
    /// Each subscription here is removed in OnDestroy with the same handler, so keep the two lists
    /// in step.
    /// </summary>
    public override void OnAwake()
    {
        base.OnAwake();
        MatchmakingHelper.OnMatchFound += OnMatchFound;
        MatchmakingHelper.OnAllPlayersJoined += OnAllPlayersJoined;
        SceneManager.sceneLoaded += OnSceneLoaded;
        UIController.OnRestartButton += OnRestart;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        MatchmakingHelper.OnMatchFound -= OnMatchFound;
        MatchmakingHelper.OnAllPlayersJoined -= OnAllPlayersJoined;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        UIController.OnRestartButton -= OnRestart;
    }

    /// <summary>
    /// Only non-multiplayer games drop their offline room on restart; a multiplayer restart leaves
    /// the networked room alone.
    /// </summary>
    void OnRestart()
    {
        if (GameManager.gameType != GameType.MULTIPLAYER)
        {
            Reset();
        }
    }

    void OnAllPlayersJoined(MatchmakingResult result)
    {
        LevelManager.Instance.Load(result.Game.Scene, GameType.MULTIPLAYER);
    }

    /// <summary>
    /// Relay packets start with the sender's player ID, and the rest is handed to that player from
    /// offset 4; command packets are checked only for a Kicked flag.
    /// </summary>
    public override void ThisDataReceived(ProtocolType protocol, Message message)
    {
        if (message.IsPing)
        {
            return;
        }
        if (message.IsRelay)
        {
            // BitConverter reads the ID in the device's byte order, so bytes 05 00 00 00 give ID 5
            // on a little-endian device.
            uint id = BitConverter.ToUInt32(message.Data, 0);
            Player player = netClient.Room.GetPlayer(id);
            if (player != null)
            {
                player.OnReceiveData(message.Data, 4);
            }
            else
            {
                Debug.LogError("Player not found: " + id);
            }
        }
        else if (message.IsCommand)
        {
            // kick
            bool kicked = message.Json.GetValue<bool>("Kicked");
            if (kicked)
            {
                Disconnect();
                PopupManager.Instance.ErrorPopup("You were kicked from the room.", "Kicked");
                MenuStateController.Instance.OpenMenu("MULTIPLAYER");
            }
        }
    }

    /// <summary>
    /// Called when server room data changes; a room marked finished sets results and raises
    /// OnGameFinished.
    /// </summary>
    public override void ThisRoomDataChanged()
    {

        if (GetRoom().IsFinished)
        {
            FinishGame();
        }
        Debug.Log(GetRoom().RoomData);
    }

    /// <summary>
    /// Graceful disconnects are silent; otherwise a player in a level is sent back to the menu
    /// before the error popup opens.
    /// </summary>
    public override void ThisDisconnected(bool graceful)
    {
        if (!graceful)
        {
            if (LevelManager.Instance.IsLevel())
            {
                GameManager.Instance.BackToMenu();
            }


            PopupManager.Instance.ErrorPopup("DISCONNECTED!", "Error");
        }
    }

    public void FinishGame()
    {
        ResultsController.SetResults();
        OnGameFinished?.Invoke();
    }



    /// <summary>
    /// Runs every frame from Update for offline modes only, and acts only inside a level while the
    /// room is not yet finished.
    /// </summary>
    void CheckOfflineGame()
    {
        if (GameManager.gameType == GameType.GHOST ||
            GameManager.gameType == GameType.MULTIPLAYER)
        {
            return;
        }

        var room = GetRoom();

        if (LevelManager.Instance.IsLevel())
        {

            if (!room.IsFinished)
            {
                // Once the local player has finished, the bots get faked results; when that
                // completes the field, the check below can end the race in the same frame.
                if (!room.HasAllPlayersFinished() &&
                    room.HasPlayerFinished(GetPlayer()))
                {
                    // fake bot results
                    room.FakeBotResults();
                }

                if (room.HasAllPlayersFinished())
                {
                    room.SetResultsOffline();
                    FinishGame();
                }
            }
        }
    }

    /// <summary>
    /// Skips the join when a TCP link to a server is already open or opening, or when the result
    /// carries no game; otherwise joins the matched room as a ranked game sized to the matched
    /// client count.
    /// </summary>
    void OnMatchFound(MatchmakingResult result)
    {
        // is physically on server?
        if (netClient.IsConnected(ProtocolType.Tcp) ||
            netClient.IsConnecting(ProtocolType.Tcp) ||
            result.Game == null)
        {
            return;
        }


        JObject connectData = new JObject();
        connectData["is_ranked"] = true;
        connectData["player_count"] = result.Clients.Count;
        Connect(result.Game.Host, result.Game.TcpPort, 0, "kartgame", result.Game.Room, connectData);
    }


    /// <summary>
    /// Republishes the spawn order when none is stored or its length differs from the client count,
    /// e.g. 3 entries with 4 clients; only the master writes it, and only once matchmaking reports
    /// all joined or every custom-race player is ready.
    /// </summary>
    void CheckSpawnOrder()
    {
        var player = GetPlayer();
        var room = GetRoom();

        if (!room.RoomData.ContainsKey("spawnOrder") ||
            room.RoomData.GetValue<List<int>>("spawnOrder").Count != room.Clients.Count)
        {

            bool startRace = MatchmakingHelper.Instance.IsMatchmaking ?
                MatchmakingHelper.Instance.AllPlayersJoined() :
                CustomRaceHelper.IsAllReady();

            if (player.IsMaster && startRace)
            {
                Debug.Log("Set spawn order!");
                SetSpawnOrder(room.Clients.Select(c => c.ID));
            }
        }

    }

    public override void Update()
    {
        base.Update();
        CheckOfflineGame();


        // Lobby checks run only in the main menu and not during a scene load.
        if (!LevelManager.Instance.IsLoading &&
            LevelManager.Instance.IsMainmenu())
        {
            var room = GameHelper.Instance.GetRoom();
            if (room.HasJoinedRoom)
            {
                CheckSpawnOrder();

                // A custom race that is already active while the local player is not ready means
                // the player joined too late, so they are disconnected and sent back to the custom
                // race menu.
                if (CustomRaceHelper.IsCustomRace &&
                    room.RoomData.GetValue<bool>("race_active") &&
                    !GameHelper.Instance.GetPlayer().ClientData.GetValue<bool>("isReady"))
                {
                    GameHelper.Instance.Disconnect();
                    PopupManager.Instance.ErrorPopup("RACE HAS ALREADY STARTED", "Error");
                    MenuStateController.Instance.OpenMenu("CUSTOM_RACE");
                }
            }
        }
    }

    /// <summary>
    /// With random set, each ID is sorted by a fresh Guid, which shuffles the order; the write goes
    /// through UpdateRoomData and so only takes effect for the master.
    /// </summary>
    void SetSpawnOrder(IEnumerable<uint> ids, bool random = true)
    {
        JArray json;

        if (random)
        {
            json = new JArray(ids.OrderBy(a => Guid.NewGuid()));
        }
        else
        {
            json = new JArray(ids);
        }

        UpdateRoomData("spawnOrder", json);

        Debug.Log("Set spawn order: " + string.Join(",", json.Select(s => s.ToString()).ToArray()));
    }

    /// <summary>
    /// True only for a stored, non-empty list; MatchmakingHelper waits on this before starting the
    /// match.
    /// </summary>
    public bool IsSpawnOrderSet()
    {
        List<uint> spawnOrder = GetRoom().RoomData.GetValue<List<uint>>("spawnOrder");
        return spawnOrder != null && spawnOrder.Count > 0;

    }

    #region Data

    /// <summary>
    /// Returning to the main menu discards offline state so the next game type builds a fresh room.
    /// </summary>
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "mainmenu")
        {
            Reset();
        }
    }

    /// <summary>
    /// Clears spawnable state and replaces the offline player and room; the next GetPlayer or
    /// GetRoom rebuilds them through UpdateOffline.
    /// </summary>
    void Reset()
    {
        BaseSpawnable.Reset();
        offlinePlayer = new Player(1);
        offlineRoom = new Room("offlineRoom");
    }


    /// <summary>
    /// During a multiplayer level the network player is returned even without a TCP link; GetRoom
    /// uses the same condition and the two must stay in step.
    /// </summary>
    public Player GetPlayer()
    {
        if (netClient.IsConnected(ProtocolType.Tcp) ||
            (GameManager.gameType == GameType.MULTIPLAYER && !LevelManager.Instance.IsMainmenu()))
        {
            return netClient.Me;
        }
        else
        {
            UpdateOffline();
            return offlinePlayer;
        }
    }

    public Room GetRoom()
    {
        if (netClient.IsConnected(ProtocolType.Tcp) ||
            (GameManager.gameType == GameType.MULTIPLAYER && !LevelManager.Instance.IsMainmenu()))
        {
            return netClient.Room;
        }
        else
        {
            UpdateOffline();
            return offlineRoom;
        }
    }

    /// <summary>
    /// Lazy setup: a room not joined yet, as after Reset, builds the offline room on the next
    /// access.
    /// </summary>
    void UpdateOffline()
    {
        if (!offlinePlayer.IsMe)
        {
            offlinePlayer.Init();
        }

        if (!offlineRoom.HasJoinedRoom)
        {
            InitOfflineRoom();
        }
    }

    /// <summary>
    /// Rebuilds the offline room from scratch for the current game type, then stores a fixed spawn
    /// order.
    /// </summary>
    public void InitOfflineRoom()
    {
        offlinePlayer.Room = offlineRoom;
        offlineRoom.Clients.Clear();
        offlineRoom.RoomData.Clear();
        offlinePlayer.SetUser(User.Me);

        int botCount, ghostCount;
        // Career, challenge and drift challenge take opponent and ghost counts from the career
        // level; single player uses menu settings or 5 bots; time trial and ghost use 0 bots and
        // one ghost per stored ghost; every other type gets 5 bots.
        if (GameManager.gameType == GameType.CAREER ||
            GameManager.gameType == GameType.CHALLENGE ||
            GameManager.gameType == GameType.DRIFT_CHALLENGE)

        {
            botCount = GameManager.careerLevel.opponents.Count;
            ghostCount = GameManager.careerLevel.ghosts.Count;
        }
        else if (GameManager.gameType == GameType.SINGLE_PLAYER)
        {
            if (SinglePlayerMenuController.settings != null)
            {
                botCount = SinglePlayerMenuController.settings.botCount;

                ghostCount = 0;
                offlineRoom.RoomData["Weapons"] = WeaponManager.Instance.GetJsonDef(SinglePlayerMenuController.settings.itemDrops);
            }
            else
            {
                // offline multi
                botCount = 5;
                ghostCount = 0;
            }
        }
        else
        {
            botCount = GameManager.gameType == GameType.TIME_TRIAL || GameManager.gameType == GameType.GHOST ?
                0 :
                5;

            ghostCount = GameManager.gameType == GameType.TIME_TRIAL || GameManager.gameType == GameType.GHOST ?
                GameManager.ghosts.Count :
                0;
        }



        // In ghost mode the local player is left out of the client list.
        if (GameManager.gameType != GameType.GHOST)
            offlineRoom.Clients.Add(offlinePlayer);

        offlineRoom.AddGhosts(ghostCount);
        offlineRoom.MasterClientID = offlinePlayer.ID;
        // HasJoinedRoom must be true before SetSpawnOrder, because UpdateRoomData calls GetPlayer
        // and GetRoom, which would re-enter this method through UpdateOffline while it is still
        // false.
        offlineRoom.HasJoinedRoom = true;

        // Career bots come from the level itself, so botCount is not used here; item drops are set
        // only when the level lists any.
        if (GameManager.gameType == GameType.CAREER)
        {
            offlineRoom.AddCareerBots(GameManager.careerLevel);

            if (GameManager.careerLevel.itemDrops.Count > 0) // only set if not empty
            {
                offlineRoom.RoomData["Weapons"] = WeaponManager.Instance.GetJsonDef(GameManager.careerLevel.itemDrops);
            }
        }
        else
        {
            offlineRoom.AddBots(botCount);
        }


        // set spawn order
        var ids = new List<uint>();
        var ghostIds = new List<uint>();
        for (int i = 0; i < offlineRoom.Clients.Count; i++)
        {
            if (!offlineRoom.Clients[i].IsGhost)
            {
                ids.Add(offlineRoom.Clients[i].ID);
            }
            else
            {
                ghostIds.Add(offlineRoom.Clients[i].ID);
            }
        }
        ids.Reverse();
        // move ghosts to the end
        for (int i = 0; i < ghostIds.Count; i++)
        {
            ids.Add(ghostIds[i]);
        }

        SetSpawnOrder(ids, false);

    }

    #region Update
    /// <summary>
    /// Offline, the value is turned into a JToken and stored directly on the local player.
    /// </summary>
    public void UpdateClientData(string key, object data)
    {

        if (netClient.IsConnected(ProtocolType.Tcp))
        {
            netClient.UpdateClientData(key, data);
        }
        else
        {
            GetPlayer().ClientData[key] = JToken.FromObject(data);
        }
    }

    /// <summary>
    /// Flushes pending client data to the server; offline there is nothing to flush because writes
    /// apply at once.
    /// </summary>
    public void UpdateClientData()
    {
        if (netClient.IsConnected(ProtocolType.Tcp))
        {
            netClient.UpdateClientData();
        }
    }

    /// <summary>
    /// Non-masters only log an error; the master sends the change to the server when connected and
    /// writes the local room otherwise.
    /// </summary>
    public void UpdateRoomData(string key, object data)
    {
        if (GetPlayer().IsMaster)
        {
            if (netClient.IsConnected(ProtocolType.Tcp))
            {
                netClient.UpdateRoomData(key, data);
            }
            else
            {
                GetRoom().RoomData[key] = JToken.FromObject(data);
            }
        }
        else
        {
            Debug.LogError("Cannot update room data because not master!");
        }

    }

    public void UpdateRoomData()
    {
        if (GetPlayer().IsMaster)
        {
            if (netClient.IsConnected(ProtocolType.Tcp))
            {
                netClient.UpdateRoomData();
            }
        }
        else
        {
            Debug.LogError("Cannot update room data because not master!");
        }
    }

    /// <summary>
    /// Master-only: for each bot with changed client data, the delta is sent as a TCP command
    /// packet and PlayerDataChanged is raised locally.
    /// </summary>
    public void UpdateBotData()
    {
        if (!GetPlayer().IsMaster)
        {
            return;
        }
        var clients = GetRoom().Clients;
        for (int i = 0; i < clients.Count; i++)
        {
            Player player = clients[i];
            if (player.IsBot)
            {
                player.UpdateDeltaClientData();
                if (player.ClientDataDiff != null)
                {
                    Message message = new Message(player.ClientDataMessage, Message.Type.CommandPacket);
                    Send(message, ProtocolType.Tcp);
                    Debug.Log("Update bot data: " + player.ClientDataMessage);
                    PlayerDataChanged(netClient, player);
                }
            }
        }
    }
    #endregion

    #endregion

    /// <summary>
    /// Checks each link from the client to its room in turn and logs the first one missing.
    /// </summary>
    public bool IsRoomReady()
    {
        if (netClient == null)
        {
            Debug.Log("netClient is null");
            return false;
        }
        if (netClient.Tcp == null)
        {
            Debug.Log("tcp is null");
            return false;
        }
        if (netClient.Tcp.Ping == null)
        {
            Debug.Log("tcp ping is null");
            return false;
        }
        if (netClient.Room == null)
        {
            Debug.Log("netClient.room is null");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the master sends the Kick command carrying the player's ID; other callers just log an
    /// error.
    /// </summary>
    public void KickPlayer(uint id)
    {
        if (GetPlayer().IsMaster)
        {
            JObject json = new JObject();
            json["Kick"] = id;
            Message message = new Message(json, Message.Type.CommandPacket);
            Send(message, ProtocolType.Tcp);
        }
        else
        {
            Debug.LogError("Cannot kick because not master");
        }
    }
}
