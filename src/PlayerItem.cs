/*
 * A networked object that sends its state over TCP as a relay packet at a fixed interval. Update
 * adds up time and calls Send once each SendInterval. Send goes ahead only for owner-controlled
 * items with SendsData set, and only when the local player is the owner or the owner is a bot
 * while the local player is master.
 */
using System;
using System.Net.Sockets;
using UnityEngine;

public class PlayerItem {
    public float SendInterval;
    public float SendTimer;

    public long ItemId;

    public Player Owner;
    public bool ControlledByOwner;
    public bool SendsData;

    public GameObject GameObject;
    public Action<byte[], int> OnReceiveData;
    public Func<byte[]> GetBytes;

    /// <summary>
    /// For example, with an interval of 0.1 and frames of 0.04, the third frame reaches 0.12 and
    /// sends, and the timer resets to 0, dropping the 0.02 excess. An interval of 0 sends on every
    /// call.
    /// </summary>
    public void Update(float deltaTime) {
        SendTimer += deltaTime;
        if(SendTimer >= SendInterval) {
            SendTimer = 0f;
            Send();
        }
    }

    public void Send() {
        Player me = GameHelper.Instance.GetPlayer();

        //if we control the object
        if(ControlledByOwner) {
            //if its ours or its bots and we are master
            if(Owner.ID == me.ID || (Owner.IsBot && me.IsMaster)) {
                if(SendsData) {
                    if(GetBytes == null) {
                        Debug.LogError("Cannot send. GetBytes is null for player " + Owner.ID + ", item " + ItemId);
                    }
                    else {
                        // The packet is the 8-byte long ItemId followed by GetBytes' output, so a
                        // receiver can split off the item ID.
                        Message packet = new Message(NetUtils.Concat(BitConverter.GetBytes(ItemId), GetBytes()), Message.Type.RelayPacket);
                        // The owner's ID, not the local player's, is stamped on the packet, so
                        // bot-owned items go out under the bot's ID.
                        packet.PlayerID = Owner.ID;
                        packet.AddClientId(packet.PlayerID);
                        GameHelper.Instance.Send(packet, ProtocolType.Tcp);
                    }
                }
            }
        }
    }

    public override string ToString() {
        return ItemId + " = " + (GameObject != null ? GameObject.name : "NULL");
    }
}
