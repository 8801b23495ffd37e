/*
 * Keeps an estimate of the server clock built from ping samples. It stores the server time that
 * came with the lowest positive latency seen, and moves it forward by the local time elapsed since
 * then. A second clock counts fixed steps from a snapped base. FixedUpdate compares that count to
 * the estimate and re-snaps it when it drifts more than five fixed steps. After a re-snap, the
 * check stays off until LateUpdate reopens it every few seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PingData
{
    public double ServerTime, UnityServerTime;
    public double Created;
    public bool updateTime;
    public int FixedFrameCount;
    public double fixedTime;
    public double lateTime;
    public double TimeSinceCreated
    {
        get { return NetUtils.TimestampSeconds() - Created; }
    }
    public double RealServerTime
    {
        get { return ServerTime + TimeSinceCreated; }
    }
    public double RealServerTimeFixedTime
    {
        get { return fixedTime + FixedFrameCount * Time.fixedDeltaTime; }
    }
    public List<double> LatencyHistory = new List<double>();
    public double Latency = -1d;
    public double RealLatency = -1d;
    /// <summary>
    /// Determines if RealServerTimeFixedTime should reset if it drifts too much
    /// </summary>
    bool resetFixedCount = true;
    float serverTimeUpdateTimer = 0;
    float serverTimeUpdateTime = 3;
    public PingData(double latency, double serverTime)
    {
        Set(latency, serverTime);
    }

    public void Set(double latency, double serverTime)
    {
        LatencyHistory.Add(latency);
        RealLatency = latency;
        // The first sample is always taken because Latency starts at -1. Later samples replace the
        // base only if they are lower and positive. For example, 0.08 then 0.05 replaces the base,
        // while a later 0.09 only updates RealLatency and the history.
        if (Latency < 0 || (latency < Latency && latency > 0))
        {
            Latency = latency;
            ServerTime = serverTime;
            Created = NetUtils.TimestampSeconds();
            updateTime = true;
        }
    }

    public void FixedUpdate()
    {
        var fixedDT = Time.fixedDeltaTime;
        // This snaps the estimate to the fixed-step grid. With fixedDeltaTime 0.02 and
        // RealServerTime 10.013, 500.65 rounds to 501, which gives 10.02.
        var expectedFixedTime = Math.Round(RealServerTime / fixedDT) * fixedDT;
        var dif = Math.Abs(RealServerTimeFixedTime - expectedFixedTime);
        // After one re-snap, this check is off until LateUpdate has counted more than 3 seconds,
        // so in between the step count only advances.
        if (resetFixedCount && dif > Time.fixedDeltaTime * 5)
        {
            resetFixedCount = false;
            fixedTime = expectedFixedTime;
            FixedFrameCount = 0;
            Debug.Log("updated RealServerTimeFixedTime as was deviating too much");
        } else
        {
            FixedFrameCount++;
        }
    }

    public void LateUpdate()
    {
        serverTimeUpdateTimer += Time.deltaTime;
        if (serverTimeUpdateTimer > serverTimeUpdateTime)
        {
            serverTimeUpdateTimer = 0;
            resetFixedCount = true;
        }
    }
}
