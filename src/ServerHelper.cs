/*
 * Requests the game server list from the backend when the singleton wakes. It retries every two
 * seconds until a successful reply holds at least one server, then starts a ping on each one.
 * Update advances every server that is not yet done and, once all are done, logs the best server a
 * single time. BestServer picks, among the finished servers, the one with the lowest recorded
 * latency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class ServerHelper : MonoSingleton<ServerHelper>
{
    [NonSerialized]
    public List<GameServer> Servers = new List<GameServer>();

    public GameServer BestServer
    {
        get
        {
            // Unfinished servers are skipped, and with none finished the result is null. For
            // example, latency minima of 0.04 and 0.02 select the second server.
            return Servers.Where(srv => srv.IsDone).OrderBy(srv => srv.LatencyHistory.Min()).FirstOrDefault();
        }
    }

    public override void OnAwake()
    {
        Request();
    }

    void Request()
    {
        Backend.Instance.GetServers(req =>
        {
            bool reqSucc = false;

            if(req.IsSuccess)
            {
                Servers = JsonExtensions.ParseJson<List<GameServer>>(req.Response);

                if(Servers.Count>0)
                {
                    reqSucc = true;

                    foreach(var server in Servers)
                    {
                        server.StartPing();
                    }

                    Debug.Log("Found " + Servers.Count + " game servers: " + Servers.Select(srv => srv.Host).Join(","));
                }
            }

            if (!reqSucc)
            {
                Debug.LogError("Servers not found... Trying again in 2sec..");
                // Runs after a failed request and also after an empty list. A later successful
                // retry replaces Servers.
                InvokeHelper.Invoke(Request, 2.0f);
            }
        });
    }
    bool done = false;
    void Update()
    {
        foreach(GameServer srv in Servers)
        {
            if (!srv.IsDone)
            {
                srv.Update();
            }
        }

        // The done flag limits this log to a single line. IsAllDone is false while Servers is
        // empty, so nothing is logged before the first good reply.
        if(IsAllDone() && !done)
        {
            done = true;
            // The minimum latency is multiplied by 1000 for the log only.
            Debug.Log("Best server: " + BestServer.Host + " = " + BestServer.LatencyHistory.Min()*1000);
        }
    }

    bool IsAllDone()
    {
        if(Servers.Count==0) return false;

        foreach (GameServer srv in Servers)
        {
            if (!srv.IsDone)
            {
                return false;
            }
        }

        return true;
    }
}
