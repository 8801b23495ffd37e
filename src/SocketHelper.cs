/*
 * Creates TCP or UDP connections, keeps them in a list, and drives their fixed, frame and late
 * updates from one persistent component. A connection is dropped from the list when it reports a
 * disconnect. On destroy, every remaining connection is disconnected and given one last chance to
 * raise its queued events.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

public class SocketHelper : MonoSingleton<SocketHelper>
{
    public List<SocketConnection> AllConnections = new List<SocketConnection>();

    public SocketConnection CreateConnection(string host, int port, ProtocolType protocol)
    {
        if (protocol == ProtocolType.Tcp)
        {
            TcpConnection conn = new TcpConnection(host, port);
            AllConnections.Add(conn);
            return conn;
        }
        else if (protocol == ProtocolType.Udp)
        {
            UdpConnection conn = new UdpConnection(host, port);
            AllConnections.Add(conn);
            return conn;
        }

        // Any other protocol is rejected with NotImplementedException.
        throw new System.NotImplementedException();
    }

    public override void OnAwake()
    {
        // Subscribed in OnAwake, so only the instance that survives the duplicate check listens.
        SocketConnection.OnDisconnected += OnDisconnected;
    }

    private void OnDestroy()
    {
        // Unsubscribing first means the disconnect events raised below no longer remove entries;
        // the list is cleared once afterwards instead.
        SocketConnection.OnDisconnected -= OnDisconnected;
        // foreach connection we created, close it.
        foreach (var conn in AllConnections.Copy())
        {
            if (conn == null)
            {
                Debug.LogError("connection is null in AllConnections");
                continue;
            }
                
            conn.Disconnect();
            // Drains the queued events at once, because this component will not update the
            // connection again.
            conn.HandleEvents();
        }

        AllConnections.Clear();
    }
    
    void FixedUpdate()
    {
        // safe for device reset connection.Update
        for (int i = AllConnections.Count - 1; i >= 0; i--)
        {
            var conn = AllConnections[i];
            if (conn == null)
            {
                Debug.LogError("connection is null in AllConnections");
                continue;
            }
            
            conn.FixedUpdate();
        }
    }

    // Update is called once per frame
    void Update()
    {
        // safe for device reset connection.Update
        for (int i = AllConnections.Count-1; i >=0 ; i--)
        {
            // Iterating from the end keeps the index valid when Update, through HandleEvents and
            // OnDisconnected, removes the current connection from the list.
            var conn = AllConnections[i];
            if (conn == null)
            {
                Debug.LogError("connection is null in AllConnections");
                continue;
            }
            conn.Update();
        }
    }

    private void LateUpdate()
    {
        // safe for device reset connection.Update
        for (int i = AllConnections.Count - 1; i >= 0; i--)
        {
            var conn = AllConnections[i];
            if (conn == null)
            {
                Debug.LogError("connection is null in AllConnections");
                continue;
            }
            conn.LateUpdate();
        }
    }

    private void OnDisconnected(SocketConnection conn, bool graceful)
    {
        // Removal is by reference; a connection that is not in the list is ignored.
        AllConnections.Remove(conn);
    }
}
