using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// An item that a weapon spawns: owned by the player who used it, registered as that player's
/// PlayerItem on every client, relayed by the owner, and run by the owner or, when it updates
/// locally, by every client.
/// </summary>
public class BaseSpawnable : MonoBehaviour
{
    static List<BaseSpawnable> spawned = new List<BaseSpawnable>();

    public Player player;
    public long itemId;
    public string weaponIdString;
    public float sendInterval = 0.05f;
    [HideInInspector]
    public bool IsCollidingWithKart;

    ushort spawnId;
    ushort weaponId;
    int phase;
    PlayerItem playerItem;

    public static void Reset()
    {
        spawned.Clear();
    }

    /// <summary>
    /// The live items; those destroyed since are dropped from their players' items.
    /// </summary>
    public static List<BaseSpawnable> GetSpawned()
    {
        foreach (BaseSpawnable item in spawned.FindAll(s => s == null))
        {
            item.player.PlayerItems.Remove(item.itemId);
        }
        spawned.RemoveAll(s => s == null);
        return new List<BaseSpawnable>(spawned);
    }

    public void SetIDs(Player player, ushort spawnId, ushort weaponId)
    {
        this.player = player;
        this.spawnId = spawnId;
        this.weaponId = weaponId;
        // Owner, weapon and use count together make the id unique in the room.
        itemId = ((long)player.ID << 32) | ((long)(weaponId + 1) << 16) | spawnId;
        weaponIdString = WeaponManager.Instance.weapons[weaponId].weaponID;
        OnSpawn();
    }

    public virtual void OnSpawn()
    {
        GetSpawned();
        spawned.Add(this);
        playerItem = new PlayerItem
        {
            ItemId = itemId,
            Owner = player,
            GameObject = gameObject,
            ControlledByOwner = IsTrackedByOwner(),
            SendsData = SendsUdpData(),
            SendInterval = sendInterval,
            GetBytes = GetBytes,
            OnReceiveData = ReceiveData
        };
        player.PlayerItems[itemId] = playerItem;

        if (IsOwner())
        {
            Vector3 p = transform.position;
            Quaternion r = transform.rotation;
            GameHelper.Instance.Send(RPCHelper.CreateRPC("SpawnItem", player.ID, spawnId, weaponId,
                p.x, p.y, p.z, r.x, r.y, r.z, r.w), ProtocolType.Tcp);
        }
    }

    /// <summary>
    /// The player's own items, and the bots' on the master.
    /// </summary>
    public bool IsOwner()
    {
        Player me = GameHelper.Instance.GetPlayer();
        return player.ID == me.ID || (player.IsBot && me.IsMaster);
    }

    public int GetPhase()
    {
        return phase;
    }

    public virtual void ActivatePhase2()
    {
        phase = 1;
    }

    public virtual void UpdateFixedLogic()
    {
    }

    /// <summary>
    /// True when every client runs the item itself, not only its owner.
    /// </summary>
    public virtual bool UpdateLocally()
    {
        return false;
    }

    /// <summary>
    /// True while the owner's pose updates are not applied here.
    /// </summary>
    public virtual bool IgnoreData()
    {
        return false;
    }

    /// <summary>
    /// True when the owner keeps sending the item's pose.
    /// </summary>
    public virtual bool SendsUdpData()
    {
        return false;
    }

    /// <summary>
    /// True when the owner decides the item's fate on other clients; false when each client judges
    /// its own hits.
    /// </summary>
    public virtual bool IsTrackedByOwner()
    {
        return true;
    }

    public void SetVisible(bool visible)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = visible;
        }
    }

    void FixedUpdate()
    {
        if (IsOwner() || UpdateLocally())
        {
            UpdateFixedLogic();
        }
    }

    public virtual void LateUpdate()
    {
        playerItem.Update(Time.deltaTime);
    }

    byte[] GetBytes()
    {
        Vector3 p = transform.position;
        Quaternion r = transform.rotation;
        float[] values = { p.x, p.y, p.z, r.x, r.y, r.z, r.w };
        byte[] bytes = new byte[values.Length * 4];
        Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    void ReceiveData(byte[] data, int offset)
    {
        if (IgnoreData())
        {
            return;
        }
        float[] values = new float[7];
        Buffer.BlockCopy(data, offset, values, 0, 28);
        Vector3 position = new Vector3(values[0], values[1], values[2]);
        Quaternion rotation = new Quaternion(values[3], values[4], values[5], values[6]);
        InterpolateData interpolate = GetComponent<InterpolateData>();
        if (interpolate != null)
        {
            interpolate.interpolatePositionFrom = transform.position;
            interpolate.interpolateRotationFrom = transform.rotation;
            interpolate.interpolatePositionTo = position;
            interpolate.interpolateRotationTo = rotation;
        }
        transform.position = position;
        transform.rotation = rotation;
    }
}
