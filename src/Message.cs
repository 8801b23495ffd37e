using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// One packet to or from a game or matchmaking server: a command (UTF-8 JSON), a ping (timestamps)
/// or a relay (bytes the server forwards unchanged to the rest of the room). On the wire each one is
/// framed as 1 byte type, 4 byte little-endian payload length, then the payload.
/// </summary>
public class Message
{
    public enum Type : byte
    {
        CommandPacket,
        PingPacket,
        RelayPacket
    }

    const int HeaderSize = 5;

    public Type PacketType;
    public byte[] Data;
    public JObject Json;
    public uint PlayerID;
    bool framed;

    public bool IsCommand => PacketType == Type.CommandPacket;
    public bool IsPing => PacketType == Type.PingPacket;
    public bool IsRelay => PacketType == Type.RelayPacket;

    public Message(JObject json, Type type)
    {
        PacketType = type;
        Json = json;
        Data = json.ToString(Formatting.None).ToBytes();
    }

    public Message(byte[] data, Type type)
    {
        PacketType = type;
        Data = data;
        if (IsCommand)
        {
            try
            {
                Json = JObject.Parse(Encoding.UTF8.GetString(data));
            }
            catch (JsonException)
            {
                Json = null;
            }
        }
    }

    public void AddClientId(uint id)
    {
        PlayerID = id;
        Data = NetUtils.Concat(BitConverter.GetBytes(id), Data);
    }

    /// <summary>
    /// Turns Data into the framed wire bytes, once.
    /// </summary>
    public void CompressData()
    {
        if (framed)
        {
            return;
        }
        byte[] wire = new byte[HeaderSize + Data.Length];
        wire[0] = (byte)PacketType;
        BitConverter.GetBytes(Data.Length).CopyTo(wire, 1);
        Data.CopyTo(wire, HeaderSize);
        Data = wire;
        framed = true;
    }

    /// <summary>
    /// Cuts the complete messages off the start of the stream; an incomplete one stays in it for the
    /// next read.
    /// </summary>
    public static List<Message> GetMultiplayerPackets(ref MemoryStream stream)
    {
        var messages = new List<Message>();
        byte[] buffer = stream.GetBuffer();
        int length = (int)stream.Length;
        int offset = 0;
        while (length - offset >= HeaderSize)
        {
            int size = BitConverter.ToInt32(buffer, offset + 1);
            if (length - offset - HeaderSize < size)
            {
                break;
            }
            byte[] data = new byte[size];
            Buffer.BlockCopy(buffer, offset + HeaderSize, data, 0, size);
            messages.Add(new Message(data, (Type)buffer[offset]));
            offset += HeaderSize + size;
        }
        if (offset > 0)
        {
            var rest = new MemoryStream();
            rest.Write(buffer, offset, length - offset);
            stream = rest;
        }
        return messages;
    }
}
