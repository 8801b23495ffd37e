/*
 * A Unity singleton component that owns one NetClient, runs its ping timer from Update, and passes
 * the client's events on. Each handler first checks that the event came from its own netClient,
 * because NetClient's events are static and shared by all clients. Each handler then raises its
 * own static event, which drops the client argument, and then calls a virtual This* hook for
 * subclasses. Received TCP messages are offered to rpcHelper, and ThisDataReceived runs only when
 * it does not consume them.
 */
using System;
using System.Net.Sockets;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Static events on a generic class are separate for each T, so listeners must subscribe through
/// the same NetHelper&lt;T&gt; that is in use.
/// </summary>
public class NetHelper<T> : MonoSingleton<T> where T : MonoBehaviour {
    public static event Action<ProtocolType> OnConnected;
    public static event Action<ProtocolType> OnConnectionFailed;
    public static event Action<ProtocolType> OnBeginConnect;
    public static event Action<ProtocolType> OnReconnect;
    public static event Action<bool> OnDisconnected;

    public static event Action<ProtocolType, Message> OnDataReceived;
    public static event Action<ProtocolType, Message> OnDataSent;
    public static event Action<Player> OnPlayerJoined;
    public static event Action<Player> OnPlayerLeft;
    public static event Action<Player> OnPlayerDataChanged;
    public static event Action<Player> OnMasterChanged;
    public static event Action OnRoomDataChanged;
    public static event Action OnBeginJoinRoom;
    public static event Action OnJoinedRoom;

    public NetClient netClient { get; private set; }
    /// <summary>
    /// Its Parse returns true when it consumed a message, which stops the message from reaching
    /// ThisDataReceived.
    /// </summary>
    public RPCHelper rpcHelper = new RPCHelper();

    /// <summary>
    /// The client is created before the subscriptions, so the handlers' netClient checks have an
    /// instance to compare against from the start.
    /// </summary>
    public override void OnAwake() {
        netClient = new NetClient();

        NetClient.OnConnected += Connected;
        NetClient.OnConnectionFailed += ConnectionFailed;
        NetClient.OnDisconnected += Disconnected;
        NetClient.OnDataReceived += DataReceived;
        NetClient.OnDataSent += DataSent;
        NetClient.OnPlayerJoined += PlayerJoined;
        NetClient.OnPlayerLeft += PlayerLeft;
        NetClient.OnPlayerDataChanged += PlayerDataChanged;
        NetClient.OnRoomDataChanged += RoomDataChanged;
        NetClient.OnBeginJoinRoom += BeginJoinRoom;
        NetClient.OnBeginConnect += BeginConnect;
        NetClient.OnMasterChanged += MasterChanged;
        NetClient.OnJoinedRoom += JoinedRoom;
    }

    /// <summary>
    /// Handlers are removed before Disconnect runs, so the disconnect event it queues is not passed
    /// on to this helper's listeners or hooks.
    /// </summary>
    public virtual void OnDestroy() {
        NetClient.OnConnected -= Connected;
        NetClient.OnConnectionFailed -= ConnectionFailed;
        NetClient.OnDisconnected -= Disconnected;
        NetClient.OnDataReceived -= DataReceived;
        NetClient.OnDataSent -= DataSent;
        NetClient.OnPlayerJoined -= PlayerJoined;
        NetClient.OnPlayerLeft -= PlayerLeft;
        NetClient.OnPlayerDataChanged -= PlayerDataChanged;
        NetClient.OnRoomDataChanged -= RoomDataChanged;
        NetClient.OnBeginJoinRoom -= BeginJoinRoom;
        NetClient.OnBeginConnect -= BeginConnect;
        NetClient.OnMasterChanged -= MasterChanged;
        NetClient.OnJoinedRoom -= JoinedRoom;

        this.Disconnect();
    }

    /// <summary>
    /// Drives NetClient's ping timer, so a subclass that overrides Update must call base.Update or
    /// pings stop.
    /// </summary>
    public virtual void Update() {
        if(netClient != null) {
            netClient.Update();
        }
    }

    /// <summary>
    /// Empty hooks for subclasses. Each one runs after the matching static event has fired.
    /// ThisJoinRoom runs when a join request is sent, ThisJoinedRoom when the join completes.
    /// </summary>
    public virtual void ThisJoinRoom() {

    }
    public virtual void ThisRoomDataChanged() {

    }
    public virtual void ThisPlayerDataChanged(Player player) {

    }
    public virtual void ThisPlayerLeft(Player player) {

    }
    public virtual void ThisPlayerJoined(Player player) {

    }
    public virtual void ThisDataSent(ProtocolType protocol, Message message) {

    }
    public virtual void ThisDataReceived(ProtocolType protocol, Message message) {

    }
    public virtual void ThisDisconnected(bool graceful) {

    }

    public virtual void ThisConnectionFailed(ProtocolType protocol) {

    }
    public virtual void ThisConnected(ProtocolType protocol) {

    }
    public virtual void ThisBeginConnect(ProtocolType protocol) {

    }
    public virtual void ThisMasterChanged(Player newMaster) {

    }
    public virtual void ThisJoinedRoom() {

    }

    /// <summary>
    /// Each handler below follows the same order: ignore other clients, raise the static event,
    /// then call the hook.
    /// </summary>
    public void BeginJoinRoom(NetClient client) {
        if(client != netClient) {
            return;
        }
        if(OnBeginJoinRoom != null) {
            OnBeginJoinRoom();
        }
        ThisJoinRoom();
    }
    public void RoomDataChanged(NetClient client) {
        if(client != netClient) {
            return;
        }
        if(OnRoomDataChanged != null) {
            OnRoomDataChanged();
        }
        ThisRoomDataChanged();
    }
    public void PlayerDataChanged(NetClient client, Player player) {
        if(client != netClient) {
            return;
        }
        if(OnPlayerDataChanged != null) {
            OnPlayerDataChanged(player);
        }
        ThisPlayerDataChanged(player);
    }
    public void PlayerLeft(NetClient client, Player player) {
        if(client != netClient) {
            return;
        }
        if(OnPlayerLeft != null) {
            OnPlayerLeft(player);
        }
        ThisPlayerLeft(player);
    }
    public void PlayerJoined(NetClient client, Player player) {
        if(client != netClient) {
            return;
        }
        if(OnPlayerJoined != null) {
            OnPlayerJoined(player);
        }
        ThisPlayerJoined(player);
    }
    public void DataSent(NetClient client, ProtocolType protocol, Message message) {
        if(client != netClient) {
            return;
        }
        if(OnDataSent != null) {
            OnDataSent(protocol, message);
        }
        ThisDataSent(protocol, message);
    }
    public void DataReceived(NetClient client, ProtocolType protocol, Message message) {
        if(client != netClient) {
            return;
        }
        // The static event fires even for messages that rpcHelper then consumes.
        if(OnDataReceived != null) {
            OnDataReceived(protocol, message);
        }

        // Only TCP messages are offered to rpcHelper; UDP messages always reach ThisDataReceived.
        if(protocol == ProtocolType.Tcp && rpcHelper.Parse(message)) {
            return;
        }

        ThisDataReceived(protocol, message);
    }
    public void Disconnected(NetClient client, bool graceful) {
        if(client != netClient) {
            return;
        }
        if(OnDisconnected != null) {
            OnDisconnected(graceful);
        }
        ThisDisconnected(graceful);
    }
    public void ConnectionFailed(NetClient client, ProtocolType protocol) {
        if(client != netClient) {
            return;
        }
        if(OnConnectionFailed != null) {
            OnConnectionFailed(protocol);
        }
        ThisConnectionFailed(protocol);
    }
    public void Connected(NetClient client, ProtocolType protocol) {
        if(client != netClient) {
            return;
        }
        if(OnConnected != null) {
            OnConnected(protocol);
        }
        ThisConnected(protocol);
    }
    public void BeginConnect(NetClient client, ProtocolType protocol) {
        if(client != netClient) {
            return;
        }
        if(OnBeginConnect != null) {
            OnBeginConnect(protocol);
        }
        ThisBeginConnect(protocol);
    }
    public void MasterChanged(NetClient client, Player newMaster) {
        if(client != netClient) {
            return;
        }
        if(OnMasterChanged != null) {
            OnMasterChanged(newMaster);
        }
        ThisMasterChanged(newMaster);
    }
    public void JoinedRoom(NetClient client) {
        if(client != netClient) {
            return;
        }
        if(OnJoinedRoom != null) {
            OnJoinedRoom();
        }
        ThisJoinedRoom();
    }
    /// <summary>
    /// Falls back to Unity's local Time.time until TCP ping data exists, so the value's clock
    /// source changes once pings arrive.
    /// </summary>
    public double ServerTimeTcp {
        get {
            PingData data = netClient.GetPing(ProtocolType.Tcp);
            if(data == null) {
                return Time.time;
            }
            return data.RealServerTime;
        }
    }
    public double ServerTimeUdp {
        get {
            PingData data = netClient.GetPing(ProtocolType.Udp);
            if(data == null) {
                return Time.time;
            }
            return data.RealServerTime;
        }
    }
    /// <summary>
    /// Same as ServerTimeTcp, but with fixed-step values, and Time.fixedTime as the fallback.
    /// </summary>
    public double ServerTimeTcpFixedTime {
        get {
            PingData data = netClient.GetPing(ProtocolType.Tcp);
            if(data != null) {
                return data.RealServerTimeFixedTime;
            }
            else {
                return Time.fixedTime;
            }
        }
    }

    /// <summary>
    /// Drops the message silently when that protocol is not connected. NetClient.Send applies
    /// further checks for UDP.
    /// </summary>
    public void Send(Message message, ProtocolType protocol = ProtocolType.Tcp) {
        if(this.netClient == null || !this.netClient.IsConnected(protocol)) {
            return;
        }
        netClient.Send(message, protocol);
    }

    /// <summary>
    /// udpPort is third here but fifth in NetClient.Connect; the call reorders the arguments.
    /// </summary>
    public void Connect(string host, int tcpPort, int udpPort, string projectId, string roomName, JObject roomData = null) {
        netClient.Connect(host, tcpPort, projectId, roomName, udpPort, roomData);
    }
    public void Disconnect() {
        if(netClient != null) {
            netClient.Disconnect();
        }
    }
}
