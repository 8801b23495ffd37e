/*
 * Shows a debug overlay with a timestamped, colored log of network events and a line of live
 * figures: frame rate, ping, master flag, server time and traffic in each direction. OnAwake
 * subscribes handlers to the static SocketConnection and GameHelper events, and OnDestroy removes
 * the same set. The traffic handlers feed two StatCounter windows, and the other handlers write
 * log lines. Update shows the canvas and log panel according to IsInfoActive and IsLogActive.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class Stats : MonoSingleton<Stats>
{
    public TextMeshProUGUI log;
    public TextMeshProUGUI info;
    public GameObject canvas;
    /// <summary>
    /// Each counter keeps three seconds of samples: byte sizes of received or sent messages, or
    /// per-frame frame rates.
    /// </summary>
    StatCounter netIn = new StatCounter(3);
    StatCounter netOut = new StatCounter(3);
    StatCounter fps = new StatCounter(3);
    float infoRefreshTimer;

    /// <summary>
    /// Lines already logged, in raw form before the timestamp and color are added; Log uses them to
    /// collapse repeats.
    /// </summary>
    private List<string> rows = new List<string>();


    public bool IsInfoActive { get; set; }
    public bool IsLogActive { get; set; }



    public override void OnAwake()
    {
        canvas.SetActiveFast(false);
        log.text = "";

        SocketConnection.OnDataReceived += OnDataReceived;
        SocketConnection.OnDataSent += OnDataSent;

        GameHelper.OnConnected += OnConnected;
        GameHelper.OnConnectionFailed += OnConnectionFailed;
        GameHelper.OnDisconnected += OnDisconnected;
        GameHelper.OnPlayerDataChanged += OnPlayerDataChanged;
        GameHelper.OnRoomDataChanged += OnRoomDataChanged;
        GameHelper.OnPlayerJoined += OnPlayerJoined;
        GameHelper.OnPlayerLeft += OnPlayerLeft;
        GameHelper.OnMasterChanged += OnMasterChanged;
    }

    void OnDestroy()
    {
        // Removing each handler subscribed in OnAwake stops the static events from calling into
        // this component after it is destroyed.
        SocketConnection.OnDataReceived -= OnDataReceived;
        SocketConnection.OnDataSent -= OnDataSent;

        GameHelper.OnConnected -= OnConnected;
        GameHelper.OnConnectionFailed -= OnConnectionFailed;
        GameHelper.OnDisconnected -= OnDisconnected;
        GameHelper.OnPlayerDataChanged -= OnPlayerDataChanged;
        GameHelper.OnRoomDataChanged -= OnRoomDataChanged;
        GameHelper.OnPlayerJoined -= OnPlayerJoined;
        GameHelper.OnPlayerLeft -= OnPlayerLeft;
        GameHelper.OnMasterChanged -= OnMasterChanged;
    }

    void OnMasterChanged(Player master)
    {
        this.Log($"{nameof(GameHelper)} master changed to Player #{master.ID} ({master.Username})", "#c300ff");
    }

    void OnPlayerLeft(Player player)
    {
        this.Log($"{nameof(GameHelper)} Player #{player.ID} ({player.Username}) left", "#00d0ff");
    }

    private void OnPlayerJoined(Player player)
    {
        this.Log($"{nameof(GameHelper)} Player #{player.ID} ({player.Username}) joined", "#00d0ff");
    }

    void OnRoomDataChanged()
    {
        double startTime = GameHelper.Instance.GetRoom().RoomData.GetValue<double>("startTime", 0.0);
        if (startTime > 0)
        {
            this.Log("StartTime: " + startTime.ToString(), "#0061ff", true);
        }
    }

    void OnPlayerDataChanged(Player player)
    {
        if (player.ClientData.GetValue("isReady", false))
            this.Log($"{player} = isReady", "#00ff90", true);
    }

    void OnDisconnected(bool graceful)
    {
        if (graceful) this.Log($"{nameof(GameHelper)} Disconnected");
        else this.Error($"{nameof(GameHelper)} Disconnected");
    }

    void OnConnectionFailed(System.Net.Sockets.ProtocolType protocol)
    {
        this.Error($"{nameof(GameHelper)} Connection Failed {protocol}");
    }

    void OnConnected(System.Net.Sockets.ProtocolType protocol)
    {
        this.Log($"{nameof(GameHelper)} {nameof(this.OnConnected)} {protocol}");
    }
    public void Clear()
    {
        log.text = "";
        rows.Clear();
    }
    public void Log(string line, string color = null, bool collapse = false)
    {
        // A new line is recorded and written; a repeated line is dropped when collapse is set and
        // written again otherwise. Rows shrink only through Clear.
        if (!rows.Contains(line)) rows.Add(line);
        else if (collapse) return;


        // The timestamp is seconds since startup with three decimals, as in "12.345\tjoined"; a
        // given color wraps the whole line in a rich-text tag.
        line = Time.realtimeSinceStartup.ToString("0.000") + "\t" + line;
        if (!string.IsNullOrEmpty(color)) line = $"<color={color}>{line}</color>";
        log.text += line + "\n";

        UnityEngine.Debug.Log(line);
    }

    public void Error(string line, bool collapse = false)
    {
        this.Log(line, "red", collapse);
    }

    void Update()
    {
        // Samples the instant frame rate each frame: a deltaTime of 0.02 adds 50, and the counter
        // averages about three seconds of these samples.
        fps.AddValue(1f / Time.deltaTime);
        canvas.SetActiveFast(IsInfoActive);
        if (IsInfoActive)
        {
            log.transform.parent.gameObject.SetActiveFast(IsLogActive);
            if (!this.IsOnline()) info.text = "OFFLINE";
            else
            {
                bool master = GameHelper.Instance.netClient.Me.IsMaster;
                // The timer is reset to -0.1 after each refresh and advanced by deltaTime, so the
                // text is rebuilt about every 0.1 seconds; because the timer starts at 0, the
                // first online frame also rebuilds it.
                if (infoRefreshTimer >= 0f)
                {
                    // Traffic is shown per second over the three-second window: 30720 bytes
                    // received in the window gives 10240 bytes per second, shown as 10.0kB/s.
                    info.text = $"FPS: {fps.Average():0}\tPing: {GameHelper.Instance.netClient.Tcp.Ping.RealLatency * 1000:0}\tMaster: {master}\tTime: {GameHelper.Instance.ServerTimeTcpFixedTime:0.00}\tData in: {netIn.SumPerSecond() / 1024:0.0}kB/s ({netIn.CountPerSecond():0.0} pak/s)\tData out: {netOut.SumPerSecond() / 1024:0.0}kB/s ({netOut.CountPerSecond():0.0} pak/s)";
                    infoRefreshTimer = -0.1f;
                }
                infoRefreshTimer += Time.deltaTime;
            }
        }
    }

    void OnMatchFound( MatchmakingResult result )
    {
    }

    bool IsOnline()
    {
        // Being online needs at least one connection, a connected TCP client and a ping object;
        // because of the && order, the later checks run only when the earlier ones pass.
        return SocketHelper.Instance.AllConnections.Count > 0 && GameHelper.Instance.netClient.IsConnected(System.Net.Sockets.ProtocolType.Tcp) && GameHelper.Instance.netClient.Tcp.Ping != null;
    }

    void OnDataReceived( SocketConnection conn, Message msg )
    {
        // Counts payload length only, one sample per message, so CountPerSecond gives messages per
        // second.
        netIn.AddValue(msg.Data.Length);
    }

    void OnDataSent( SocketConnection conn, Message msg )
    {
        netOut.AddValue(msg.Data.Length);
    }

    public void DebugDisconnect()
    {
        GameHelper.Instance.netClient.DebugDropConnection();
        ChatHelper.Instance.netClient.DebugDropConnection();
        MatchmakingHelper.Instance.netClient.DebugDropConnection();
    }

    public void DebugConnectionFailed()
    {
        GameHelper.Instance.netClient.DebugFailConnection();
        ChatHelper.Instance.netClient.DebugFailConnection();
        MatchmakingHelper.Instance.netClient.DebugFailConnection();
    }
}

/// <summary>
/// Keeps timestamped samples and drops those older than keepValuesSeconds before each add and query.
/// </summary>
public class StatCounter
{
    float keepValuesSeconds;
    public int TotalCount { get; private set; }

    class StatValue
    {
        public double val;
        public System.DateTime timestamp;

        public StatValue(double val)
        {
            this.val = val;
            this.timestamp = System.DateTime.UtcNow;
        }
    }
    List<StatValue> values = new List<StatValue>();

    public StatCounter(float keepValuesSec = 3f)
    {
        keepValuesSeconds = keepValuesSec;
    }

    public void AddValue(double val)
    {
        RemoveOld();
        values.Add(new StatValue(val));
        TotalCount++;
    }

    void RemoveOld()
    {
        if (this.values.Count == 0) return;
        // With a 3 second window, a sample from 3.5 seconds ago is dropped and one from 2.9
        // seconds ago stays.
        var limit = System.DateTime.UtcNow.Subtract(System.TimeSpan.FromSeconds(this.keepValuesSeconds));
        // Builds a new list on every add and query, so the cost grows with the number of samples in
        // the window.
        this.values = this.values.Where(i => i.timestamp >= limit).ToList();
    }

    public double Min()
    {
        RemoveOld();
        // LINQ Min and Max throw InvalidOperationException when no sample is left in the window,
        // while Average here returns 0 and Sum gives 0.
        return this.values.Select(val => val.val).Min();
    }

    public double Max()
    {
        RemoveOld();
        return this.values.Select(val => val.val).Max();
    }

    public double Average()
    {
        RemoveOld();
        if (this.values.Count == 0) return 0;
        return this.values.Select(val => val.val).Average();
    }

    public double Sum()
    {
        RemoveOld();
        return this.values.Select(val => val.val).Sum();
    }

    public double Count()
    {
        RemoveOld();
        return this.values.Count;
    }


    public double CountPerSecond()
    {
        RemoveOld();
        // Divides by the window length, not by the span the samples actually cover: 90 samples in
        // a 3 second window give 30 per second.
        return this.values.Count / keepValuesSeconds;
    }

    public double SumPerSecond()
    {
        RemoveOld();
        return Sum() / keepValuesSeconds;
    }
}
