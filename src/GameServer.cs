/*
 * Measures latency to one listed game server off the main thread and hands the result back by
 * polling. StartPing resets the state and starts Ping on the thread pool. Ping builds its own
 * list, so nothing it touches is shared with the main thread until Update, polled every frame,
 * copies the finished result into LatencyHistory. A failure or timeout leaves pinging null and
 * arms retryTimer, after which Update starts another attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// A game server of the backend's /servers list. StartPing connects to it over TCP and sends a few
/// pings; each answer gives half its round trip in seconds. Update, on the main thread, fills
/// LatencyHistory and sets IsDone once they are in, or tries again after a pause when they failed.
/// </summary>
public class GameServer
{
    const int PingCount = 3;
    const int TimeoutMilliseconds = 5000;
    const float RetryDelay = 2f;

    public string Id;
    public string Host;
    public int TcpPort;
    public int UdpPort;
    public string Region;
    [JsonIgnore]
    public List<double> LatencyHistory = new List<double>();
    [JsonIgnore]
    public bool IsDone;

    Task<List<double>> pinging;
    float retryTimer;

    public void StartPing()
    {
        IsDone = false;
        LatencyHistory.Clear();
        pinging = Task.Run(Ping);
    }

    async Task<List<double>> Ping()
    {
        var latencies = new List<double>();
        // One token covers the connect and all three pings, so the whole exchange must finish
        // within 5000 ms, not each step separately.
        using (var timeout = new CancellationTokenSource(TimeoutMilliseconds))
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(Host, TcpPort, timeout.Token);
            NetworkStream stream = client.GetStream();
            var received = new MemoryStream();
            byte[] buffer = new byte[256];
            while (latencies.Count < PingCount)
            {
                var ping = new Message(BitConverter.GetBytes(NetUtils.TimestampSeconds()), Message.Type.PingPacket);
                ping.CompressData();
                await stream.WriteAsync(ping.Data, 0, ping.Data.Length, timeout.Token);
                Message pong = null;
                while (pong == null)
                {
                    // Bytes are appended to received across reads, so a reply split over several
                    // reads can be parsed once more of it arrives.
                    int count = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token);
                    // Zero bytes means the server closed the connection; the exception faults the
                    // task, which Update then reports and retries.
                    if (count == 0)
                    {
                        throw new IOException("closed by the server");
                    }
                    received.Write(buffer, 0, count);
                    pong = Message.GetMultiplayerPackets(ref received).Find(m => m.IsPing);
                }
                int index = 0;
                // The first double in the reply's data is subtracted from now and halved: 10.08
                // now and 10.00 read gives 0.04.
                latencies.Add((NetUtils.TimestampSeconds() - MultiplayerHelper.BufferReadDouble(pong.Data, ref index)) * .5);
            }
        }
        return latencies;
    }

    public void Update()
    {
        if (IsDone)
        {
            return;
        }
        // retryTimer starts at 0, so a server whose ping was never started is pinged on the first
        // Update.
        if (pinging == null)
        {
            retryTimer -= Time.deltaTime;
            if (retryTimer <= 0f)
            {
                StartPing();
            }
        }
        else if (pinging.IsCompleted)
        {
            if (pinging.IsCompletedSuccessfully)
            {
                LatencyHistory.AddRange(pinging.Result);
                IsDone = true;
                Debug.Log("Game server " + Host + " pinged: " + LatencyHistory.Join(", "));
            }
            else
            {
                Debug.LogError("Game server " + Host + " ping failed: " + (pinging.IsCanceled ? "timed out" : pinging.Exception.GetBaseException().Message));
                retryTimer = RetryDelay;
            }
            pinging = null;
        }
    }
}
