/*
 * Wraps a TCP connection and an optional UDP connection to a room server, and turns their socket
 * events into room and player events. Connect rebuilds the room and resets the local player, then
 * opens TCP, and UDP too when a port is given. Once TCP reports connected, JoinRoom sends a join
 * command. Incoming command packets with keys such as Error, ClientID, Room, RoomData, Client or
 * ClientLeft update Me and Room; other messages go out through OnDataReceived. SocketConnection's
 * events are static, so each handler first checks that the connection is this client's own Tcp or
 * Udp. Room data is sent as diffs against previousRoomData, the last room data sent or received.
 */
using System;
using System.Net.Sockets;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

public class NetClient {
    /// <summary>
    /// Seconds between pings, compared against pingTimer, which grows by Time.deltaTime in Update.
    /// </summary>
    const int PingInterval = 2;
    public string host;
    public string roomName;
    public int tcpPort;
    public int udpPort;
    public static event Action<NetClient, ProtocolType> OnConnected;
    public static event Action<NetClient, ProtocolType> OnConnectionFailed;
    public static event Action<NetClient, ProtocolType> OnBeginConnect;
    public static event Action<NetClient, bool> OnDisconnected;

    public static event Action<NetClient, ProtocolType, Message> OnDataReceived;
    public static event Action<NetClient, ProtocolType, Message> OnDataSent;
    public static event Action<NetClient, Player> OnPlayerJoined;
    public static event Action<NetClient, Player> OnPlayerLeft;
    public static event Action<NetClient, Player> OnPlayerDataChanged;
    public static event Action<NetClient, Player> OnMasterChanged;
    public static event Action<NetClient> OnRoomDataChanged;
    public static event Action<NetClient> OnBeginJoinRoom;
    public static event Action<NetClient> OnJoinedRoom;

    public SocketConnection Tcp { get; private set; }
    public SocketConnection Udp { get; private set; }
    public Room Room { get; private set; }
    public Player Me { get; private set; }
    public DateTime ConnectedAt { get; private set; }
    public DateTime ConnectStartedAt { get; private set; }

    /// <summary>
    /// Starts at PingInterval, so the first Update that finds a Tcp connection tries to ping at
    /// once instead of waiting two seconds.
    /// </summary>
    float pingTimer = 2f;
    /// <summary>
    /// UpdateRoomData diffs against this snapshot, so only changed keys are sent. ConnectTcp resets
    /// it to empty, so the first room update after a connect carries every key.
    /// </summary>
    JObject previousRoomData = new JObject();

    /// <summary>
    /// Milliseconds from the last ConnectTcp call to the TCP Connected event. For example, a start
    /// at 10.000 s and a connect at 10.250 s give 250.
    /// </summary>
    public double ConnectTime {
        get {
            return (ConnectedAt - ConnectStartedAt).TotalMilliseconds;
        }
    }
    public string projectId = "kartgame";

    /// <summary>
    /// Me starts with ID 0 and a placeholder room. The placeholder is created directly, not through
    /// InitRoom, so its events are not forwarded until Connect replaces it.
    /// </summary>
    public NetClient() {
        Me = new Player(0);
        Me.Init();
        Room = new Room("tempRoom");

        // These static events fire for every SocketConnection, which is why each handler compares
        // the connection against Tcp and Udp.
        SocketConnection.OnConnected += Connected;
        SocketConnection.OnConnectionFailed += ConnectionFailed;
        SocketConnection.OnDataReceived += DataReceived;
        SocketConnection.OnDisconnected += Disconnected;
        SocketConnection.OnDataSent += DataSent;
    }

    ~NetClient() {
        SocketConnection.OnConnected -= Connected;
        SocketConnection.OnConnectionFailed -= ConnectionFailed;
        SocketConnection.OnDataReceived -= DataReceived;
        SocketConnection.OnDisconnected -= Disconnected;
        SocketConnection.OnDataSent -= DataSent;
    }

    /// <summary>
    /// Unhooks the old room before replacing it, so events from a discarded room no longer reach
    /// this client's listeners. The new room's events are forwarded through the matching static
    /// events.
    /// </summary>
    void InitRoom(string roomName) {
        if(Room != null) {
            Room.OnPlayerJoined -= PlayerJoined;
            Room.OnPlayerLeft -= PlayerLeft;
            Room.OnRoomDataChanged -= RoomDataChanged;
            Room.OnPlayerDataChanged -= PlayerDataChanged;
            Room.OnMasterChanged -= MasterChanged;
            Room.OnJoinedRoom -= JoinedRoom;
        }

        Room = new Room(roomName);
        Room.OnPlayerJoined += PlayerJoined;
        Room.OnPlayerLeft += PlayerLeft;
        Room.OnRoomDataChanged += RoomDataChanged;
        Room.OnPlayerDataChanged += PlayerDataChanged;
        Room.OnMasterChanged += MasterChanged;
        Room.OnJoinedRoom += JoinedRoom;
    }
    /// <summary>
    /// Returns without raising OnDisconnected when neither socket is connected or connecting, so
    /// repeated calls give a single event. The event is queued to the main thread. graceful is
    /// false when a server Error or DebugDropConnection caused the disconnect.
    /// </summary>
    public void Disconnect(bool graceful = true) {
        bool connectedTcp = Tcp != null && (Tcp.IsConnected || Tcp.IsConnecting);
        bool connectedUdp = Udp != null && (Udp.IsConnected || Udp.IsConnecting);

        if(!connectedTcp && !connectedUdp) {
            return;
        }

        if(Tcp != null) {
            Tcp.Disconnect();
            Tcp = null;
        }
        if(Udp != null) {
            Udp.Disconnect();
            Udp = null;
        }

        if(OnDisconnected != null) {
            UnityThreadDispatcher.RunOnMainThread(() => OnDisconnected(this, graceful));
        }
    }
    /// <summary>
    /// The room is rebuilt and Me reset before any socket opens, so the JoinRoom that runs on TCP
    /// connect sends this room's name and data. Me.ID stays 0 until the server sends a ClientID. A
    /// udpPort of 0 or less skips UDP.
    /// </summary>
    public void Connect(string host, int tcpPort, string projectId, string room, int udpPort = 0, JObject roomData = null) {
        try {
            this.projectId = projectId;
            this.InitRoom(room);
            if(roomData != null) {
                Room.RoomData = roomData;
            }
            Me.Room = Room;
            Me.Init();
            Me.ID = 0;
            this.roomName = room;
            this.host = host;
            this.tcpPort = tcpPort;
            this.udpPort = udpPort;
            this.ConnectTcp(host, tcpPort);
            if(udpPort > 0) {
                this.ConnectUdp(host, udpPort);
            }
        }
        catch(Exception e) {
            UnityThreadDispatcher.LogError("Connection exception: " + e.Message);
            // If Tcp is still null, the null argument equals Tcp, so the failure is still
            // reported, as a TCP failure.
            this.ConnectionFailed(Tcp);
        }
    }
    void ConnectUdp(string host, int port) {
        if(OnBeginConnect != null) {
            OnBeginConnect(this, ProtocolType.Udp);
        }
        // A previous Udp connection is dropped before it is replaced. Its later events no longer
        // match Udp and are ignored.
        Udp?.Disconnect();
        Udp = SocketHelper.Instance.CreateConnection(host, port, ProtocolType.Udp);
    }
    public void ConnectTcp(string host, int port) {
        // Clearing the snapshot makes the next room-data diff hold every key. ConnectStartedAt set
        // here is the start point of ConnectTime.
        previousRoomData = new JObject();
        ConnectStartedAt = DateTime.UtcNow;
        if(OnBeginConnect != null) {
            OnBeginConnect(this, ProtocolType.Tcp);
        }
        Tcp?.Disconnect();
        Tcp = SocketHelper.Instance.CreateConnection(host, port, ProtocolType.Tcp);
    }
    /// <summary>
    /// Sent over TCP as a command packet. OnBeginJoinRoom fires after the send. Joining finishes
    /// when the room raises its joined event, which JoinedRoom forwards.
    /// </summary>
    public void JoinRoom() {
        JObject playerJson = Me.ClientData.GetDiff();

        JObject json = new JObject();
        json["project"] = projectId;
        json["Room"] = Room.Name;
        json["ClientData"] = playerJson;
        json["UniqueId"] = User.Me.DeviceId;
        json["RoomData"] = this.Room.RoomData;

        Send(new Message(json, Message.Type.CommandPacket));
        UnityThreadDispatcher.Log("ClientData @ join: " + playerJson.ToString());
        if(OnBeginJoinRoom != null) {
            OnBeginJoinRoom(this);
        }
    }

    /// <summary>
    /// JToken.FromObject serializes data with Json.NET before the key is stored and the change is
    /// sent.
    /// </summary>
    public void UpdateClientData(string key, System.Object data) {
        Me.ClientData[key] = JToken.FromObject(data);
        this.UpdateClientData();
    }
    public void UpdateClientData() {
        // Computes Me.ClientDataDiff. A null diff means nothing changed, so nothing is sent and no
        // event fires.
        Me.UpdateDeltaClientData();
        if(Me.ClientDataDiff == null) {
            return;
        }
        Send(new Message(Me.ClientDataMessage, Message.Type.CommandPacket));

        if(OnPlayerDataChanged != null) {
            OnPlayerDataChanged(this, Me);
        }
    }

    public void UpdateRoomData(string key, System.Object data) {
        // Only the master may write room data. For other players the call only logs, and the local
        // RoomData is left unchanged.
        if(Me.IsMaster) {
            Room.RoomData[key] = JToken.FromObject(data);
            this.UpdateRoomData();
        }
        else {
            UnityThreadDispatcher.LogError("Cannot update room data because not master!");
        }
    }

    public void UpdateRoomData() {
        if(Me.IsMaster) {
            // A null diff means nothing changed since the snapshot, so nothing is sent.
            JObject diff = previousRoomData.Diff(Room.RoomData);
            if(diff == null) {
                UnityThreadDispatcher.LogError("Don't update room data because no changes");
                return;
            }
            UnityThreadDispatcher.Log("Update room data: " + diff.ToString());
            // The snapshot is taken by serializing and reparsing RoomData, so it is a separate
            // object that later edits to RoomData do not change.
            previousRoomData = JsonExtensions.ParseJson(Room.RoomData.ToString());


            JObject json = new JObject();
            json["RoomData"] = diff;


            Send(new Message(json, Message.Type.CommandPacket));
            // A listener that throws is logged here instead of reaching the caller; the message
            // has already been sent.
            try {
                if(OnRoomDataChanged != null) {
                    OnRoomDataChanged(this);
                }
            }
            catch(Exception e) {
                UnityThreadDispatcher.LogError(e.ToString());
            }
        }
        else {
            UnityThreadDispatcher.LogError("Cannot update room data because not master!");
        }
    }
    /// <summary>
    /// Runs once per frame from the owner, NetHelper.Update. Every PingInterval seconds it pings
    /// both protocols; SendPing skips a protocol that is not connected.
    /// </summary>
    public void Update() {
        if(Tcp == null)
            return;
        pingTimer += Time.deltaTime;
        if(pingTimer >= PingInterval) {
            pingTimer = 0f;
            SendPing(ProtocolType.Tcp);
            SendPing(ProtocolType.Udp);
        }
    }
    public void SendPing(ProtocolType protocol) {
        SocketConnection conn = null;
        if(protocol == ProtocolType.Tcp)
            conn = Tcp;
        else if(protocol == ProtocolType.Udp)
            conn = Udp;
        else
            throw new NotImplementedException();

        if(conn == null || !conn.IsConnected) {
            return;
        }

        // The payload is BitConverter's bytes of the timestamp, so their byte order follows the
        // machine's endianness.
        Send(new Message(BitConverter.GetBytes(NetUtils.TimestampSeconds()), Message.Type.PingPacket), protocol);
    }
    /// <summary>
    /// UDP sends need a server-assigned ID and a joined room; otherwise the message is logged and
    /// dropped, not thrown. The client ID stamped on a UDP message is message.PlayerID when that is
    /// positive, such as an owned item's owner, and Me.ID otherwise. TCP only compresses and sends.
    /// </summary>
    public void Send(Message message, ProtocolType protocol = ProtocolType.Tcp) {
        if(protocol == ProtocolType.Udp) {
            if(Udp == null) {
                UnityThreadDispatcher.Log("Cannot send because no Udp connection");
                return;
            }

            if(this.Me.ID <= 0) {
                UnityThreadDispatcher.Log("Cannot send data with client id " + this.Me.ID);
                return;
            }

            if(!Room.HasJoinedRoom) {
                UnityThreadDispatcher.Log("Cannot send data because not joined room!");
                return;
            }

            message.AddClientId(message.PlayerID > 0 ? message.PlayerID : Me.ID);
            message.CompressData();
            Udp.Send(message);
        }
        else if(protocol == ProtocolType.Tcp) {
            if(Tcp != null) {
                message.CompressData();
                Tcp.Send(message);
            }
            else {
                UnityThreadDispatcher.Log("Cannot send because no Tcp connection");
            }
        }
        else {
            throw new NotImplementedException();
        }
    }
    public void Connected(SocketConnection conn) {
        if(conn != Tcp && conn != Udp) {
            return;
        }

        UnityThreadDispatcher.Log("Connected: " + conn.Protocol.ToString());
        // A UDP ping sent here, before the server has assigned an ID, is dropped by Send's ID
        // check.
        SendPing(conn.Protocol);
        if(conn.Protocol == ProtocolType.Tcp) {
            // For TCP, this time stamps the end of ConnectTime, and the room is joined
            // automatically when it has a name.
            ConnectedAt = DateTime.UtcNow;
            if(Room != null && !string.IsNullOrEmpty(Room.Name)) {
                JoinRoom();
            }
        }

        if(OnConnected != null) {
            OnConnected(this, conn.Protocol);
        }
    }
    public void ConnectionFailed(SocketConnection conn) {
        if(conn != Tcp && conn != Udp) {
            return;
        }
        if(OnConnectionFailed != null) {
            // A null conn, reachable when Tcp is null, is reported as TCP.
            OnConnectionFailed(this, conn != null ? conn.Protocol : ProtocolType.Tcp);
        }
    }
    public void DataReceived(SocketConnection conn, Message message) {
        if(conn != Tcp && conn != Udp) {
            return;
        }
        // An Error disconnects non-gracefully, yet the packet still goes through the Room and
        // RoomData checks below. ClientID is read only when there is no Error, and a value of 0 is
        // ignored. The Room, RoomData, Client and ClientLeft cases exclude one another. Only
        // command packets with none of those keys reach OnDataReceived.
        if(message.IsCommand) {
            if(message.Json == null) {
                UnityThreadDispatcher.LogError("Message is set as command but json is null");
                UnityThreadDispatcher.LogError("Bytes (" + message.Data.Length + "): " + message.Data.Join(","));
                UnityThreadDispatcher.LogError("UTF8: " + message.Data.ToString(Encoding.UTF8));
                return;
            }
            if(message.Json.ContainsKey("Error")) {
                UnityThreadDispatcher.LogError(message.Json.GetValue<string>("Error", null));
                this.Disconnect(false);
            }
            else if(message.Json.ContainsKey("ClientID")) {
                uint playerID = message.Json.GetValue<uint>("ClientID", 0u);
                if(playerID > 0) {
                    Me.ID = playerID;
                }
            }

            if(message.Json.ContainsKey("Room")) {
                Room.Parse(message.Json.GetValue<JObject>("Room", null), Me);
                // A full room state is followed by a fresh TCP ping.
                SendPing(ProtocolType.Tcp);
            }
            else if(message.Json.ContainsKey("RoomData")) {
                Room.SetRoomData(message.Json.GetValue<JObject>("RoomData", null));
                // Server room data replaces the snapshot, so a master does not send received
                // values back as changes.
                previousRoomData = JsonExtensions.ParseJson(Room.RoomData.ToString());
            }
            //client json
            else if(message.Json.ContainsKey("Client")) {
                if(Room.ParseClient(message.Json.GetValue<JObject>("Client", null), Me, false) == null) {
                    UnityThreadDispatcher.LogError("Client was not found!");
                }
            }
            else if(message.Json.ContainsKey("ClientLeft")) {
                Room.ParseClientLeft(message.Json);
            }
            else if(OnDataReceived != null) {
                OnDataReceived(this, conn.Protocol, message);
            }
        }
        else if(OnDataReceived != null) {
            OnDataReceived(this, conn.Protocol, message);
        }
    }
    /// <summary>
    /// Losing either socket tears down the other, so the client does not stay on one protocol
    /// alone. Unlike Disconnect, this raises OnDisconnected on the calling thread.
    /// </summary>
    public void Disconnected(SocketConnection conn, bool graceful) {
        if(conn != Tcp && conn != Udp) {
            return;
        }
        if(Tcp != null && conn.Protocol == ProtocolType.Udp) {
            Tcp.Disconnect();
            Tcp = null;
        }
        if(Udp != null && conn.Protocol == ProtocolType.Tcp) {
            Udp.Disconnect();
            Udp = null;
        }
        if(OnDisconnected != null) {
            OnDisconnected(this, graceful);
        }
    }
    public void DataSent(SocketConnection conn, Message message) {
        if(conn != Tcp && conn != Udp) {
            return;
        }
        if(OnDataSent != null) {
            OnDataSent(this, conn.Protocol, message);
        }
    }
    /// <summary>
    /// These handlers pass the room's events on through the static events, adding this client as
    /// the sender.
    /// </summary>
    public void PlayerDataChanged(Player player) {
        if(OnPlayerDataChanged != null) {
            OnPlayerDataChanged(this, player);
        }
    }
    public void RoomDataChanged() {
        if(OnRoomDataChanged != null) {
            OnRoomDataChanged(this);
        }
    }
    public void PlayerLeft(Player player) {
        if(OnPlayerLeft != null) {
            OnPlayerLeft(this, player);
        }
    }
    public void PlayerJoined(Player player) {
        UnityThreadDispatcher.Log("Player joined: " + player.ToString());
        if(OnPlayerJoined != null) {
            OnPlayerJoined(this, player);
        }
    }
    public void MasterChanged(Player newMaster) {
        if(OnMasterChanged != null) {
            OnMasterChanged(this, newMaster);
        }
    }
    void JoinedRoom() {
        if(OnJoinedRoom != null) {
            OnJoinedRoom(this);
        }
    }

    /// <summary>
    /// Simulates a lost connection with a non-graceful Disconnect when TCP is connected.
    /// </summary>
    public void DebugDropConnection() {
        if(this.IsConnected(ProtocolType.Tcp)) {
            Disconnect(false);
        }
    }

    /// <summary>
    /// Simulates a failed connect by reporting the current Tcp as failed; the sockets are left
    /// untouched.
    /// </summary>
    public void DebugFailConnection() {
        this.ConnectionFailed(Tcp);
    }
}
