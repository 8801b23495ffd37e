// Stand-in for the game's servers: the framing of the game's Message class (1 byte type: 0 command,
// 1 ping, 2 relay; 4 byte little-endian payload length; payload), a TCP peer that reads and writes it,
// and the TCP server on 127.0.0.1 that the matchmaking and game servers share, answering pings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public static class Wire
    {
        public const byte Command = 0, Ping = 1, Relay = 2;

        public static byte[] Frame(byte type, byte[] payload)
        {
            return new[] { type }.Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray();
        }

        public static byte[] Frame(JObject json)
        {
            return Frame(Command, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        // The complete frames in data[0..count); used tells where the incomplete rest begins.
        public static List<(byte Type, byte[] Payload)> Split(byte[] data, int count, out int used)
        {
            var frames = new List<(byte, byte[])>();
            used = 0;
            while (count - used >= 5)
            {
                int size = BitConverter.ToInt32(data, used + 1);
                if (size < 0 || size > 1 << 20)
                    throw new InvalidDataException("Bad frame length " + size);
                if (count - used - 5 < size)
                    break;
                frames.Add((data[used], data.AsSpan(used + 5, size).ToArray()));
                used += 5 + size;
            }
            return frames;
        }

        // The ping answer: the ping's payload followed by the server time (Unix seconds, a double).
        public static byte[] Pong(byte[] payload)
        {
            return Frame(Ping, payload.Concat(BitConverter.GetBytes((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds)).ToArray());
        }

        public static JObject Parse(byte[] payload)
        {
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(payload));
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public class Peer
    {
        public readonly TcpClient Client;
        public object Tag;

        public Peer(TcpClient client)
        {
            Client = client;
            client.NoDelay = true;
        }

        public void Send(byte[] frame)
        {
            lock (this)
            {
                try
                {
                    Client.GetStream().Write(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                    Client.Close();
                }
            }
        }

        public void Send(JObject json)
        {
            Send(Wire.Frame(json));
        }
    }

    public abstract class FrameServer : IDisposable
    {
        protected readonly object sync = new object();
        readonly List<Peer> peers = new List<Peer>();
        TcpListener listener;

        // Port 0 takes a free port; Port tells which after Start.
        public int Port { get; private set; }

        protected FrameServer(int port)
        {
            Port = port;
        }

        // One server per fixed port in this process: a new one replaces one left running (a test whose setup failed).
        static readonly Dictionary<int, FrameServer> running = new Dictionary<int, FrameServer>();

        public virtual void Start()
        {
            if (Port != 0 && running.TryGetValue(Port, out var old))
            {
                old.Stop();
            }
            running[Port] = this;
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public virtual void Stop()
        {
            listener?.Stop();
            lock (sync)
            {
                peers.ForEach(p => p.Client.Close());
            }
        }

        public void Dispose()
        {
            Stop();
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                Peer peer;
                try
                {
                    peer = new Peer(await listener.AcceptTcpClientAsync());
                }
                catch (Exception)
                {
                    return;
                }
                lock (sync)
                {
                    peers.Add(peer);
                    OnOpened(peer);
                }
                _ = Read(peer);
            }
        }

        // Reads frames until the connection closes or sends a bad one; pings are answered here.
        async Task Read(Peer peer)
        {
            var buffer = new byte[64 * 1024];
            int filled = 0, count;
            try
            {
                while ((count = await peer.Client.GetStream().ReadAsync(buffer, filled, buffer.Length - filled)) > 0)
                {
                    var frames = Wire.Split(buffer, filled += count, out int used);
                    lock (sync)
                    {
                        frames.ForEach(frame => Handle(peer, frame.Type, frame.Payload));
                    }
                    Buffer.BlockCopy(buffer, used, buffer, 0, filled - used);
                    filled -= used;
                    if (filled == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                }
            }
            catch (Exception)
            {
                // Closed by either side, or a bad frame.
            }
            peer.Client.Close();
            lock (sync)
            {
                peers.Remove(peer);
                OnClosed(peer);
            }
        }

        // A command that fails (a bad value in it) is dropped; the connection stays.
        void Handle(Peer peer, byte type, byte[] payload)
        {
            try
            {
                if (type == Wire.Ping)
                    peer.Send(Wire.Pong(payload));
                else
                    OnFrame(peer, type, payload);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is ArgumentException || e is NullReferenceException)
            {
                Console.WriteLine(GetType().Name + ": dropped a frame: " + e.Message);
            }
        }

        protected virtual void OnOpened(Peer peer)
        {
        }

        protected abstract void OnFrame(Peer peer, byte type, byte[] payload);

        protected abstract void OnClosed(Peer peer);
    }
}
