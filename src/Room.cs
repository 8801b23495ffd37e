using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// A room of a game server, or the offline room with its bots and ghosts. Parses the server's
/// "Room", "Client" and "ClientLeft" messages and room data diffs, raising an event for each change.
/// A finished race is marked in the room data ("finished", with "results").
/// </summary>
public class Room
{
    public string Name;
    public uint MasterClientID;
    public JObject RoomData = new JObject();
    public List<Player> Clients = new List<Player>();
    public bool HasJoinedRoom;
    public DateTime JoinedAt = DateTime.UtcNow;

    public event Action OnJoinedRoom;
    public event Action OnRoomDataChanged;
    public event Action<Player> OnPlayerJoined;
    public event Action<Player> OnPlayerLeft;
    public event Action<Player> OnPlayerDataChanged;
    public event Action<Player> OnMasterChanged;

    public bool IsFinished => RoomData.GetValue<bool>("finished");
    public int TimeInRoom => HasJoinedRoom ? (int)(DateTime.UtcNow - JoinedAt).TotalSeconds : 0;

    public Room(string name)
    {
        Name = name;
    }

    public Player GetPlayer(uint id, bool logMissing = false)
    {
        Player player = Clients.Find(c => c.ID == id);
        if (player == null && logMissing)
        {
            Debug.LogError("Player " + id + " is not in room " + Name);
        }
        return player;
    }

    public User GetUser(JToken id)
    {
        return Clients.Select(c => c.User).FirstOrDefault(u => u != null && u.Id.ToString() == id.ToString());
    }

    /// <summary>
    /// The whole room as the server answers a join: Name, MasterClientID, RoomData and Clients.
    /// </summary>
    public void Parse(JObject json, Player me)
    {
        Name = json.GetValue("Name", Name);
        RoomData = json.GetValue<JObject>("RoomData") ?? new JObject();
        Clients.Clear();
        me.Room = this;
        foreach (JObject client in json.GetValue("Clients", new JArray()))
        {
            ParseClient(client, me, true);
        }
        HasJoinedRoom = true;
        JoinedAt = DateTime.UtcNow;
        SetMaster(json.GetValue<uint>("MasterClientID"));
        foreach (Player player in Clients.Copy())
        {
            OnPlayerJoined?.Invoke(player);
        }
        OnRoomDataChanged?.Invoke();
        OnJoinedRoom?.Invoke();
    }

    /// <summary>
    /// One client ({"ID", "ClientData"}): a new one joins, a known one takes the data diff. The local
    /// player keeps its own data. Silent parses raise no event.
    /// </summary>
    public Player ParseClient(JObject json, Player me, bool silent)
    {
        uint id = json.GetValue<uint>("ID");
        if (id == 0)
        {
            return null;
        }
        Player player = id == me.ID ? me : GetPlayer(id);
        bool joined = player == null || !Clients.Contains(player);
        if (player == null)
        {
            player = new Player(id);
        }
        if (joined)
        {
            Clients.Add(player);
        }
        player.Room = this;
        if (player != me)
        {
            player.ReceiveClientData(json.GetValue<JObject>("ClientData"));
        }
        if (!silent)
        {
            if (joined)
            {
                OnPlayerJoined?.Invoke(player);
            }
            else
            {
                OnPlayerDataChanged?.Invoke(player);
            }
        }
        return player;
    }

    /// <summary>
    /// {"ClientLeft": id}, with "MasterClientID" when the master left.
    /// </summary>
    public void ParseClientLeft(JObject json)
    {
        Player player = GetPlayer(json.GetValue<uint>("ClientLeft"));
        if (player != null)
        {
            Clients.Remove(player);
            OnPlayerLeft?.Invoke(player);
        }
        if (json.ContainsKey("MasterClientID"))
        {
            SetMaster(json.GetValue<uint>("MasterClientID"));
        }
    }

    void SetMaster(uint id)
    {
        if (id == MasterClientID)
        {
            return;
        }
        MasterClientID = id;
        Player master = GetPlayer(id);
        if (master != null)
        {
            OnMasterChanged?.Invoke(master);
        }
    }

    public void SetRoomData(JObject diff)
    {
        RoomData.ApplyDiff(diff);
        OnRoomDataChanged?.Invoke();
    }

    #region Offline room

    public void AddBots(int count)
    {
        for (int i = 0; i < count; i++)
        {
            AddPlayer("Bot " + (i + 1), true, false);
        }
    }

    /// <summary>
    /// One bot per opponent of the level, in its order (RaceController gives them their AIDef by it).
    /// </summary>
    public void AddCareerBots(CareerLevelDef level)
    {
        AddBots(level.opponents.Count);
    }

    public void AddGhosts(int count)
    {
        for (int i = 0; i < count; i++)
        {
            AddPlayer("Ghost " + (i + 1), false, true);
        }
    }

    Player AddPlayer(string name, bool bot, bool ghost)
    {
        // Ids follow the highest one in the room, from 2 on: 1 is the offline player's.
        uint id = Clients.Aggregate(1u, (max, c) => Math.Max(max, c.ID)) + 1;
        var player = new Player(id) { IsBot = bot, IsGhost = ghost, Room = this, Username = name };
        Clients.Add(player);
        return player;
    }

    #endregion

    #region Finish and results

    static LapCheck GetLapCheck(Player player)
    {
        return player != null && player.Kart != null ? player.Kart.GetComponent<LapCheck>() : null;
    }

    public bool HasPlayerFinished(Player player)
    {
        LapCheck lapCheck = GetLapCheck(player);
        return player.ClientData.GetValue<bool>("finished") || (lapCheck != null && lapCheck.GetPlayerResult().finished);
    }

    public bool HasAllPlayersFinished()
    {
        return Clients.Where(c => !c.IsGhost).All(HasPlayerFinished);
    }

    static float GetResultTime(Player player)
    {
        LapCheck lapCheck = GetLapCheck(player);
        return player.ClientData.ContainsKey("time") || lapCheck == null ?
            player.ClientData.GetValue<float>("time") :
            lapCheck.GetPlayerResult().totalTime;
    }

    /// <summary>
    /// Once the local player has finished, each unfinished bot gets the time its progress so far
    /// gives at its pace: the player's time scaled by laps over the bot's laps done.
    /// </summary>
    public void FakeBotResults()
    {
        Player me = Clients.Find(c => c.IsMe);
        LapCheck myLapCheck = GetLapCheck(me);
        if (myLapCheck == null)
        {
            return;
        }
        float myTime = myLapCheck.GetPlayerResult().totalTime;
        int laps = Mathf.Max(1, myLapCheck.GetPlayerResult().completedLaps.Count);
        foreach (Player bot in Clients.Where(c => c.IsBot && !c.IsGhost && !HasPlayerFinished(c)))
        {
            LapCheck lapCheck = GetLapCheck(bot);
            float progress = lapCheck == null ? 0f : lapCheck.GetCompletedLaps() + lapCheck.GetSplineData().GetPercent();
            bot.ClientData["time"] = myTime * laps / Mathf.Clamp(progress, laps * 0.5f, laps);
            bot.ClientData["finished"] = true;
            Debug.Log("Fake result for " + bot + ": " + bot.ClientData["time"]);
        }
    }

    /// <summary>
    /// Writes "results" (ID, Username, Time, Position, fastest first) and "finished" to the room data.
    /// </summary>
    public void SetResultsOffline()
    {
        var results = Clients.Where(c => !c.IsGhost).OrderBy(GetResultTime).Select((c, i) => new JObject
        {
            ["ID"] = c.ID,
            ["Username"] = c.Username,
            ["Time"] = GetResultTime(c),
            ["Position"] = i + 1
        });
        RoomData["results"] = new JArray(results);
        RoomData["finished"] = true;
    }

    public bool CheckBooleanOnPlayers(string key)
    {
        return Clients.Where(c => !c.IsGhost).All(c => c.ClientData.GetValue<bool>(key));
    }

    #endregion
}
