using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// One client of a room: the local player, another client's player, a bot or a ghost. Its client
/// data syncs through the game server as diffs ({"ClientData": diff, "ID": id}); the relayed states
/// of its items reach them through OnReceiveData.
/// </summary>
public class Player
{
    public uint ID;
    public Room Room;
    public User User;
    public string Username;
    public GameObject Kart;
    public bool IsMe;
    public bool IsBot;
    public bool IsGhost;
    public SyncedData ClientData = new SyncedData();
    public JObject ClientDataDiff;
    public JObject ClientDataMessage;
    public Dictionary<long, PlayerItem> PlayerItems = new Dictionary<long, PlayerItem>();

    public bool IsMaster => Room != null && ID > 0 && Room.MasterClientID == ID;
    /// <summary>
    /// Driven by this client: the local player, and the bots when this client is the master.
    /// </summary>
    public bool IsLocal => IsMe || (IsBot && (Room == null || Room.Clients.Any(c => c.IsMe && c.IsMaster)));
    public bool IsOtherPlayer => !IsLocal && !IsGhost;

    public Player(uint id)
    {
        ID = id;
    }

    /// <summary>
    /// Makes this the local player with fresh client data holding its user.
    /// </summary>
    public void Init()
    {
        IsMe = true;
        ClientData = new SyncedData();
        if (User.Me != null)
        {
            SetUser(User.Me);
        }
    }

    public void SetUser(User user)
    {
        User = user;
        Username = user.Username;
        ClientData["User"] = new JObject
        {
            ["Id"] = user.Id,
            ["Username"] = user.Username,
            ["Country"] = user.Country,
            ["SkillRating"] = user.SkillRating,
            ["UserData"] = user.UserData != null ? user.UserData.DeepClone() : new JObject()
        };
    }

    /// <summary>
    /// Takes the changes made to ClientData since they were last sent; ClientDataDiff is null when
    /// there are none.
    /// </summary>
    public void UpdateDeltaClientData()
    {
        JObject diff = ClientData.GetDiff();
        ClientDataDiff = diff.Count > 0 ? diff : null;
        ClientDataMessage = ClientDataDiff == null ? null : new JObject { ["ClientData"] = ClientDataDiff, ["ID"] = ID };
    }

    /// <summary>
    /// Client data of another client, as the server sends it.
    /// </summary>
    public void ReceiveClientData(JObject diff)
    {
        if (diff == null)
        {
            return;
        }
        ClientData.ApplyDiff(diff);
        if (diff["User"] is JObject user)
        {
            User = user.ToObject<User>();
            Username = User.Username;
        }
    }

    /// <summary>
    /// A relay payload from offset on: the 8-byte item id, then that item's own bytes.
    /// </summary>
    public void OnReceiveData(byte[] data, int offset)
    {
        long itemId = BitConverter.ToInt64(data, offset);
        PlayerItem item;
        if (PlayerItems.TryGetValue(itemId, out item) && item.OnReceiveData != null)
        {
            item.OnReceiveData(data, offset + 8);
        }
    }

    public override string ToString()
    {
        return "#" + ID + " " + Username;
    }

    /// <summary>
    /// A JObject that remembers what was last sent of it.
    /// </summary>
    public class SyncedData : JObject
    {
        JObject sent = new JObject();

        /// <summary>
        /// The changes since the last call (all of it the first time), now counted as sent.
        /// </summary>
        public JObject GetDiff()
        {
            JObject diff = sent.Diff(this) ?? new JObject();
            sent = (JObject)DeepClone();
            return diff;
        }
    }
}
