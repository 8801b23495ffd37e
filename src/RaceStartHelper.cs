/*
 * Coordinates a shared race start time stored in room data, which only the master writes. After
 * Init, Update moves through a one-way sequence. While no start time exists, the master picks one
 * once all players are ready or 20 seconds have passed, provided a TCP ping exists.
 * CanStartCountdown then turns on when at most CountdownTime remains, and CanStartRace when the
 * time is reached. Outside multiplayer, Init and TrySkipIntro set the start time directly.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class RaceStartHelper
{
    private bool inited;
    private bool skipped;

    public float IntroTime = 7f;
    public float CountdownTime = 3f;

    public bool CanStartCountdown { get; private set; }

    public bool CanStartRace { get; private set; }

    public bool Skipped { get; private set; }

    public double StartAt
    {
        get
        {
            var room = GameHelper.Instance.GetRoom().RoomData;
            var realStartAt = room.ContainsKey("startTime") ? (double)room["startTime"] : 0;
            // When every player has flagged skipIntro and a skip time is stored, the earlier of
            // the two times wins. A skip can therefore only bring the start forward.
            if (HasAllPlayersSkipped() && SkipStartAt > 0)
                return Math.Min(SkipStartAt, realStartAt);
            else
                return realStartAt;
        }
        set
        {
            // Non-master clients cannot write this value; they only read the one the master
            // stored.
            if (GameHelper.Instance.GetPlayer().IsMaster)
            {
                GameHelper.Instance.UpdateRoomData("startTime", value);
            } else
            {
                Debug.LogError("Cannot set startTime because not master");
            }
        }
    }

    public double SkipStartAt
    {
        get
        {
            var room = GameHelper.Instance.GetRoom().RoomData;
            if (!room.ContainsKey("startTimeSkip"))
                return 0;
            return (double)room["startTimeSkip"];
        }
        set
        {
            if (GameHelper.Instance.GetPlayer().IsMaster)
            {
                GameHelper.Instance.UpdateRoomData("startTimeSkip", value);
            } else
            {
                Debug.LogError("Cannot set startTimeSkip because not master");
            }
        }
    }

    public double TimeLeft { get { return StartAt - GameHelper.Instance.ServerTimeTcp; } }

    public void Init()
    {
        inited = true;
        SetReady();
        CanStartCountdown = false;
        if (GameManager.gameType != GameType.MULTIPLAYER)
            StartAt = GameHelper.Instance.ServerTimeTcp + CountdownTime + IntroTime;
    }

    private void SetReady()
    {
        var me = GameHelper.Instance.GetPlayer();
        // Only the local client and, on the master, bots are marked ready. Bot flags are set
        // locally and then pushed together by UpdateBotData. The loop walks a copy of the client
        // list.
        foreach (var client in GameHelper.Instance.GetRoom().Clients.Copy())
        {
            if (client.IsMe)
            {
                GameHelper.Instance.UpdateClientData("isReady", true);
            } else if (client.IsBot && me.IsMaster)
            {
                client.ClientData["isReady"] = true;
            }
        }
        if (me.IsMaster)
            GameHelper.Instance.UpdateBotData();
    }

    public void Update()
    {
        if (!inited)
            return;
        if (StartAt <= 0)
        {
            if (GameHelper.Instance.netClient.Me.IsMaster && (IsAllPlayersReady() || Time.timeSinceLevelLoad > 20) && GameHelper.Instance.netClient.GetPing(System.Net.Sockets.ProtocolType.Tcp) != null)
            {
                // Example: server time 100, latency 0.05, CountdownTime 3 and IntroTime 7 give 100
                // + 3 + 0.1 + 7 = 110.1.
                StartAt = GetStartTime() + IntroTime;
            }
        } else if (!CanStartCountdown)
        {
            // These flags only ever turn on, and in this order, with one check per frame.
            if (TimeLeft <= CountdownTime)
            {
                CanStartCountdown = true;
            }
        } else if (!CanStartRace && TimeLeft <= 0)
        {
            CanStartRace = true;
        }
    }

    private double GetStartTime()
    {
        var ping = GameHelper.Instance.netClient.GetPing(System.Net.Sockets.ProtocolType.Tcp);
        return ping.RealServerTime + CountdownTime + ping.Latency * 2;
    }

    public bool IsAllPlayersReady()
    {
        if (GameManager.gameType != GameType.MULTIPLAYER)
            return true;
        return GameHelper.Instance.netClient.Room.CheckBooleanOnPlayers("isReady");
    }

    public bool HasAllPlayersSkipped()
    {
        if (GameManager.gameType != GameType.MULTIPLAYER)
            return false;
        return GameHelper.Instance.netClient.Room.CheckBooleanOnPlayers("skipIntro");
    }

    public void TrySkipIntro()
    {
        // Ignored once already skipped or once the countdown has begun. In multiplayer it only
        // records the local flag. Outside multiplayer it starts the countdown at once and moves
        // the start to CountdownTime from now.
        if (skipped || CanStartCountdown || CanStartRace)
            return;
        if (GameManager.gameType != GameType.MULTIPLAYER)
        {
            CanStartCountdown = true;
            StartAt = GameHelper.Instance.ServerTimeTcp + CountdownTime;
        }
        skipped = true;
    }
}
