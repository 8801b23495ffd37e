/*
 * Base for a TCP or UDP connection whose network callbacks are queued and turned into static
 * events on a later HandleEvents call. The constructor only starts a DNS lookup. Update polls that
 * lookup, calls Connect when it finishes, and drains the queues every frame. Incoming bytes are
 * buffered until whole packets can be extracted, and ping packets also feed a PingData clock.
 * Outgoing messages are appended to one buffer and sent as a single block by Flush in LateUpdate.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

public abstract class SocketConnection
{
    public static event Action<SocketConnection> OnConnected;
    public static event Action<SocketConnection> OnConnectionFailed;

    /// <param name="graceFulDisconnect">Graceful meaning it was done by someone, not as a connection loss.</param>
    public static event Action<SocketConnection, bool> OnDisconnected;
    public static event Action<SocketConnection, Message> OnDataReceived;
    public static event Action<SocketConnection, Message> OnDataSent;

    public string Host { get; private set; }
    public int Port { get; private set; }
    public ProtocolType Protocol { get; private set; }
    public bool IsConnected { get; private set; }
    public bool IsConnecting { get; private set; }
    PlaynomicsPlugin.ConcurrentQueue<bool> Connects = new PlaynomicsPlugin.ConcurrentQueue<bool>();
    PlaynomicsPlugin.ConcurrentQueue<bool> Disconnects = new PlaynomicsPlugin.ConcurrentQueue<bool>();
    PlaynomicsPlugin.ConcurrentQueue<Message> Received = new PlaynomicsPlugin.ConcurrentQueue<Message>();
    PlaynomicsPlugin.ConcurrentQueue<Message> Sent = new PlaynomicsPlugin.ConcurrentQueue<Message>();
    /// <summary>
    /// Holds received bytes that do not yet form a complete packet, kept across calls to
    /// DataReceived.
    /// </summary>
    private MemoryStream memStream = new MemoryStream();

    /// <summary>
    /// Messages sent in one frame accumulate here until Flush. Together they must fit in 32 KB, or
    /// BlockCopy in Send throws.
    /// </summary>
    protected byte[] sendBuffer = new byte[32 * 1024];
    protected int sendBufferLength = 0;

    public PingData Ping { get; private set; }

    public SocketConnection(string host, int port, ProtocolType protocol)
    {
        Protocol = protocol;
        Port = port;
        dnsLookupStarted = System.DateTime.UtcNow;
        // Host stays unset until Update sees this lookup finish, so Connect cannot run before
        // then.
        dnsLookupTask = NetUtils.GetIp(host);
        Debug.Log("Start dns lookup: " + host);
    }

    ~SocketConnection()
    {
        try
        {
            memStream.Close();
            memStream.Dispose();
        }
        catch (Exception e)
        {
        }
    }

    public abstract void Disconnect();

    public virtual void Connect()
    {
        Debug.Log(Protocol + " connecting to " + Host + ":" + Port);
        IsConnecting = true;
    }

    protected void Connected()
    {
        Connects.Enqueue(true);
        IsConnected = true;
        IsConnecting = false;
    }

    protected void ConnectionFailed()
    {
        // This queues a non-graceful disconnect first, but only if the connection was connecting
        // or connected, and then a failed connect. HandleEvents processes connects before
        // disconnects, so OnConnectionFailed fires first.
        Disconnected(false);
        Connects.Enqueue(false);
    }

    /// <summary>
    /// Disconnects the socket. set graceful to true if done by us
    /// </summary>
    /// <param name="graceful"></param>
    public virtual void Disconnected(bool graceful = true)
    {
        // Both flags are cleared right after, so repeated calls queue at most one disconnect until
        // the next connect attempt.
        if (IsConnected || IsConnecting)
            Disconnects.Enqueue(graceful);
        IsConnected = false;
        IsConnecting = false;
    }

    protected void DataReceived(byte[] bytes)
    {
        memStream.Write(bytes, 0, bytes.Length);
        // Passed by ref, so the helper may replace memStream with a different stream.
        var updatesList = Message.GetMultiplayerPackets(ref memStream);
        foreach (var update in updatesList)
        {
            if (Protocol == ProtocolType.Tcp)
            {
                if (update.IsPing)
                {
                    // The TCP ping payload starts at offset 0 and the UDP one at offset 4. Both
                    // hold the client send time, then the server receive time.
                    int i = 0;
                    var clientSendTime = MultiplayerHelper.BufferReadDouble(update.Data, ref i);
                    var serverRecTime = MultiplayerHelper.BufferReadDouble(update.Data, ref i);
                    // Half the round trip is taken as one-way latency and added to the server's
                    // receive time. Sent at 100.0, back at 100.1, with server time 250.0, this
                    // gives latency 0.05 and server time 250.05.
                    var latency = (NetUtils.TimestampSeconds() - clientSendTime) * .5f;
                    SetPing(latency, serverRecTime + latency);
                }
                // Ping packets are still passed on to OnDataReceived listeners.
                Received.Enqueue(update);
            } else if (Protocol == ProtocolType.Udp)
            {
                if (update.IsPing)
                {
                    int i = 4;
                    var clientSendTime = MultiplayerHelper.BufferReadDouble(update.Data, ref i);
                    var serverRecTime = MultiplayerHelper.BufferReadDouble(update.Data, ref i);
                    var latency = (NetUtils.TimestampSeconds() - clientSendTime) * .5f;
                    SetPing(latency, serverRecTime + latency);
                }
                Received.Enqueue(update);
            }
        }
    }

    void SetPing(double latency, double serverTime)
    {
        if (Ping == null)
        {
            Ping = new PingData(latency, serverTime);
        }
        else
        {
            Ping.Set(latency, serverTime);
        }
    }

    protected void DataSent(Message message)
    {
        if (!message.IsPing)
        {
            Sent.Enqueue(message);
        }
    }

    public void HandleEvents()
    {
        // The order is connects, then sent, then received, then disconnects. Data that arrived
        // before a drop is therefore delivered before OnDisconnected.
        while (Connects.Count > 0)
        {
            if (Connects.Dequeue())
            {
                UnityThreadDispatcher.Log(Protocol.ToString() + " connected to " + Host + ":" + Port);
                if (OnConnected != null)
                    OnConnected(this);
            } else
            {
                UnityThreadDispatcher.LogError(Protocol.ToString() + " connection failed to " + Host + ":" + Port);
                if (OnConnectionFailed != null)
                    OnConnectionFailed(this);
            }
        }
        while (Sent.Count > 0)
        {
            Message message = Sent.Dequeue();
            if (OnDataSent != null)
                OnDataSent(this, message);
        }
        while (Received.Count > 0)
        {
            Message message = Received.Dequeue();
            if (OnDataReceived != null)
                OnDataReceived(this, message);
        }
        while (Disconnects.Count > 0)
        {
            bool graceful = Disconnects.Dequeue();
            UnityThreadDispatcher.Log(Protocol.ToString() + " disconnected from " + Host + ":" + Port);
            if (OnDisconnected != null)
                OnDisconnected(this, graceful);
        }
    }

    public void FixedUpdate()
    {
        if (Ping != null)
        {
            Ping.FixedUpdate();
        }
    }

    const float DnsLookupTimeoutSeconds = 5.0f;
    private Task<string> dnsLookupTask;
    private System.DateTime dnsLookupStarted;
    public void Update()
    {
        if (dnsLookupTask != null)
        {
            // A timeout raises OnConnectionFailed directly rather than through the queue, and
            // Connect is never called.
            if ((DateTime.UtcNow - dnsLookupStarted).TotalSeconds >= DnsLookupTimeoutSeconds)
            {
                Debug.LogError("dns lookup timeout");
                dnsLookupTask = null;
                if (OnConnectionFailed != null)
                {
                    OnConnectionFailed(this);
                }
            }
            else if (dnsLookupTask.IsCompleted)
            {
                // Result rethrows if the lookup task faulted.
                Host = dnsLookupTask.Result;
                Debug.Log("Dns lookup result: " + Host);
                Connect();
                dnsLookupTask = null;
            }
        }

        HandleEvents();
    }

    public virtual void LateUpdate()
    {
        if (Ping != null)
        {
            Ping.LateUpdate();
        }
        // Flushing here sends everything Send queued during the frame as one SendData call.
        Flush();
    }

    public void Flush()
    {
        if (sendBufferLength > 0)
        {
            SendData(sendBuffer, sendBufferLength);
            sendBufferLength = 0;
        }
    }

    public abstract void SendData(byte[] buffer, int count);

    public void Send(Message msg)
    {
        System.Buffer.BlockCopy(msg.Data, 0, sendBuffer, sendBufferLength, msg.Data.Length);
        // OnDataSent fires on the next HandleEvents, not at the moment the bytes leave in Flush.
        sendBufferLength += msg.Data.Length;
        DataSent(msg);
    }  
}
