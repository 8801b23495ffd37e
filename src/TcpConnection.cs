/*
 * Runs a TCP connection with asynchronous connect, read and write callbacks. Each read is started
 * again after its chunk is passed up through DataReceived. Outgoing data is copied into a queue by
 * SendData and written one message at a time from LateUpdate, with IsSending held from each
 * BeginWrite until its SendCallback. Errors in callbacks, which may run on thread-pool threads,
 * are logged through UnityThreadDispatcher and end in ConnectionFailed or Disconnected(false).
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using UnityEngine;

public class TcpConnection : SocketConnection
{
    TcpClient tcpClient;
    NetworkStream tcpStream;

    bool IsSending;

    byte[] buffer = new byte[32768];
    Queue<byte[]> MessageQueue = new Queue<byte[]>();

    public TcpConnection( string host, int port ) : base(host, port, ProtocolType.Tcp)
    {
    }

    public override void Connect()
    {
        base.Connect();
        try
        {
            tcpClient = new TcpClient();
            // NoDelay turns off Nagle batching so small messages go out at once; both socket
            // buffers match the 32 KB read buffer.
            tcpClient.NoDelay = true;
            tcpClient.ReceiveBufferSize = buffer.Length;
            tcpClient.SendBufferSize = buffer.Length;
            tcpClient.BeginConnect(Host, Port, new AsyncCallback( ConnectCallback ), this);
        }
        catch (Exception ex)
        {
            UnityThreadDispatcher.LogError(ex.Message);
            ConnectionFailed();
        }
    }

    public override void Disconnect()
    {
        // Each close is guarded on its own, so a null or failing member does not stop the other
        // close or the base call.
        try { tcpClient.Close(); } catch (Exception) { }
        try { tcpStream.Close(); } catch (Exception) { }
        Disconnected(true);
    }

    public override void Disconnected(bool graceful)
    {
        try { tcpClient.Close(); } catch (Exception) { }
        try { tcpStream.Close(); } catch (Exception) { }
        base.Disconnected(graceful);
    }

    void ConnectCallback(IAsyncResult ar)
    {
        try
        {
            tcpClient.EndConnect(ar);

            tcpStream = tcpClient.GetStream();
            Connected();

            // Get the rest of the data that is waiting to be sent over the network
            tcpStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback( ReadCallback ), this);
        }
        catch (Exception ex)
        {
            UnityThreadDispatcher.LogException(ex);
            ConnectionFailed();
        }
    }

    void ReadCallback( IAsyncResult ar )
    {
        try
        {
            int bytes = tcpStream.EndRead(ar);

            if (bytes > 0)
            {
                // The chunk is copied out because the next BeginRead reuses the shared buffer; a
                // chunk holds whatever bytes arrived, not necessarily a whole message.
                byte[] data = new byte[bytes];
                Buffer.BlockCopy(this.buffer, 0, data, 0, bytes);

                DataReceived(data);

                // Get the rest of the data that is waiting to be sent over the network
                tcpStream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback( ReadCallback ), this);
            }
            else
            {
                // A zero-byte read means the peer closed the stream.
                Disconnected(false);
            }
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
            tcpStream.EndWrite(ar);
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
        this.IsSending = false;
    }

    public override void SendData( byte[] buffer, int count )
    {
        byte[] data = new byte[count];
        // Copying lets the caller reuse its buffer while the message waits in the queue.
        Buffer.BlockCopy(buffer, 0, data, 0, count);
        MessageQueue.Enqueue(data);
    }

    void ReallySend( byte[] data )
    {
        IsSending = true;
        tcpStream.BeginWrite(data, 0, data.Length, new AsyncCallback( SendCallback ), this);
    }

    public override void LateUpdate()
    {
        base.LateUpdate();

        // At most one message starts per LateUpdate, and only after the previous write finished,
        // so messages leave in queue order.
        if (!IsSending)
        {
            if (MessageQueue.Count > 0)
            {
                byte[] data = MessageQueue.Dequeue();
                ReallySend(data);
            }
        }
    }

}
