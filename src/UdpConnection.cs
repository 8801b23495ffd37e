/*
 * Runs a UDP connection: Connect parses Host as an IP literal, connects the client to that
 * endpoint and reports Connected at once. Datagrams then arrive through an asynchronous receive
 * that restarts itself, and sends are synchronous.
 */
using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public class UdpConnection : SocketConnection
{
    UdpClient client;
    IPEndPoint endPoint;

    public UdpConnection(string host, int port) : base(host, port, ProtocolType.Udp)
    {
    }

    public override void Connect()
    {
        base.Connect();
        try
        {
            client = new UdpClient();
            client.Client.SendBufferSize = 8*1024;
            client.Client.ReceiveBufferSize = 8 * 1024;
            // IPAddress.Parse rejects host names, and the resulting FormatException ends in
            // ConnectionFailed.
            endPoint = new IPEndPoint(IPAddress.Parse(Host), Port);
            client.Connect(endPoint);

            // UDP has no handshake, so Connected is reported as soon as the socket is set up.
            Connected();

            client.BeginReceive(new AsyncCallback( ReadCallback ), this);
        }
        catch (Exception ex)
        {
            UnityThreadDispatcher.LogException(ex);
            ConnectionFailed();
        }
    }

    public override void Disconnect()
    {
        try { client.Close(); } catch (Exception) { }
        Disconnected(true);
    }

    public override void Disconnected(bool graceful = true)
    {
        try { client.Close(); } catch (Exception) { }
        base.Disconnected(graceful);
    }

    void ReadCallback( IAsyncResult ar )
    {
        try
        {
            byte[] buffer = client.EndReceive(ar, ref endPoint);
            // Empty datagrams are skipped, but the receive is still started again.
            if (buffer.Length > 0)
            { 
                DataReceived(buffer);
            }

            client.BeginReceive(new AsyncCallback( ReadCallback ), this);
        }
        catch (ObjectDisposedException)
        {
            // Fetched after Disconnect (theoretically)
        }
        catch (Exception ex)
        {
            UnityThreadDispatcher.LogException(ex);
            Disconnected(false);
        }
    }

    void SendCallback( IAsyncResult ar )
    {
        try
        {
            client.EndSend(ar);
        }
        catch (ObjectDisposedException ex)
        {
            UnityThreadDispatcher.LogException(ex);
            // Fetched after Disconnect (theoretically)
        }
        catch (Exception ex)
        {
            UnityThreadDispatcher.LogException(ex);
            Disconnected(false);
        }
    }

    public override void SendData( byte[] buffer, int count )
    {
        // Sends the first count bytes as one datagram to the connected endpoint, blocking the
        // caller until the call returns.
        client.Send(buffer, count);
    }
}
