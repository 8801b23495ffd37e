// Stand-in for the game's game server (project "kartgame"): rooms by name over TCP on 127.0.0.1, with
// UDP beside it for pings and relays. Joining clients get ids from 1; the first client in a room is its
// master, and the next one in join order takes over when it leaves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class GameServerHost : FrameServer
    {
        public const string Project = "kartgame";

        class Client
        {
            public uint Id;
            public Peer Peer;
            public Room Room;
            public JObject Data = new JObject();
            public IPEndPoint Udp;
        }

        class Room
        {
            public string Name;
            public JObject Data;
            public List<Client> Clients = new List<Client>();
            public Client Master => Clients[0];
        }

        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly Dictionary<uint, Client> clients = new Dictionary<uint, Client>();
        readonly Random random = new Random();
        uint nextId = 1;
        UdpClient udp;

        public int TcpPort => Port;
        public int UdpPort { get; private set; }

        // Port 0 takes a free port; TcpPort and UdpPort tell which after Start.
        public GameServerHost(int tcpPort = 6100, int udpPort = 6101) : base(tcpPort)
        {
            UdpPort = udpPort;
        }

        public override void Start()
        {
            base.Start();
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, UdpPort));
            UdpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            Task.Run(UdpLoop);
        }

        public override void Stop()
        {
            base.Stop();
            udp?.Close();
        }

        protected override void OnOpened(Peer peer)
        {
            peer.Tag = new Client { Peer = peer };
        }

        protected override void OnClosed(Peer peer)
        {
            var client = (Client)peer.Tag;
            clients.Remove(client.Id);
            Leave(client);
        }

        protected override void OnFrame(Peer peer, byte type, byte[] payload)
        {
            var client = (Client)peer.Tag;
            var json = type == Wire.Command ? Wire.Parse(payload) : null;
            if (type == Wire.Relay && client.Room != null)
            {
                Broadcast(client.Room, Wire.Frame(Wire.Relay, payload), client, false);
            }
            else if (json != null && client.Room == null && json.ContainsKey("Room"))
            {
                Join(client, json);
            }
            else if (json != null && client.Room != null)
            {
                OnCommand(client, client.Room, json);
            }
        }

        void OnCommand(Client client, Room room, JObject json)
        {
            if (json["ClientData"] is JObject clientData)
            {
                // The master also sends its bots' data, under their ids.
                uint id = client == room.Master ? (uint?)json["ID"] ?? client.Id : client.Id;
                Merge(room.Clients.FirstOrDefault(c => c.Id == id)?.Data ?? new JObject(), clientData);
                Broadcast(room, Wire.Frame(new JObject { ["Client"] = new JObject { ["ID"] = id, ["ClientData"] = clientData } }), client, false);
            }
            if (json["RoomData"] is JObject roomData && client == room.Master)
            {
                Merge(room.Data, roomData);
                Broadcast(room, Wire.Frame(new JObject { ["RoomData"] = roomData }), client, false);
            }
            var kicked = json.ContainsKey("Kick") && client == room.Master ? room.Clients.FirstOrDefault(c => c.Id == (uint)json["Kick"]) : null;
            if (kicked != null)
            {
                // The kicked client disconnects by itself once it reads this.
                kicked.Peer.Send(new JObject { ["Kicked"] = true });
                Leave(kicked);
            }
            string weapon = json["RequestWeapon"] is JObject request ? PickWeapon(room, request) : null;
            if (weapon != null)
            {
                client.Peer.Send(new JObject { ["WeaponResponse"] = new JObject { ["weapon"] = weapon, ["client"] = json["RequestWeapon"]["client"] } });
            }
        }

        void Join(Client client, JObject json)
        {
            string name = (string)json["Room"];
            if ((string)json["project"] != Project || String.IsNullOrEmpty(name))
            {
                client.Peer.Send(new JObject { ["Error"] = "Joining needs project " + Project + " and a room name" });
                return;
            }
            if (!rooms.TryGetValue(name, out var room))
            {
                room = rooms[name] = new Room { Name = name, Data = json["RoomData"] as JObject ?? new JObject() };
            }
            clients.Remove(client.Id);
            client.Id = nextId++;
            clients[client.Id] = client;
            client.Room = room;
            client.Data = json["ClientData"] as JObject ?? new JObject();
            room.Clients.Add(client);
            var roomJson = new JObject
            {
                ["Name"] = name, ["MasterClientID"] = room.Master.Id, ["RoomData"] = room.Data,
                ["Clients"] = new JArray(room.Clients.Select(ClientJson))
            };
            client.Peer.Send(new JObject { ["ClientID"] = client.Id, ["Room"] = roomJson });
            Broadcast(room, Wire.Frame(new JObject { ["Client"] = ClientJson(client) }), client, false);
        }

        void Leave(Client client)
        {
            var room = client.Room;
            if (room == null)
            {
                return;
            }
            client.Room = null;
            bool wasMaster = room.Master == client;
            room.Clients.Remove(client);
            if (room.Clients.Count == 0)
            {
                rooms.Remove(room.Name);
                return;
            }
            var left = new JObject { ["ClientLeft"] = client.Id };
            if (wasMaster)
            {
                left["MasterClientID"] = room.Master.Id;
            }
            Broadcast(room, Wire.Frame(left), null, false);
        }

        // The weapon request of the game's WeaponManager, answered from the room's "Weapons" table:
        // per race position a list of distance areas {"length", "items": {weaponID: weight}}.
        string PickWeapon(Room room, JObject request)
        {
            if (!(room.Data["Weapons"] is JArray table) || table.Count == 0)
            {
                return null;
            }
            var areas = (JArray)table[Math.Clamp((int?)request["position"] ?? 0, 0, table.Count - 1)];
            float distance = (float?)request["distance"] ?? 0f, end = 0f;
            var items = (JObject)(areas.FirstOrDefault(a => distance < (end += (float)a["length"])) ?? areas.Last)["items"];
            int pick = random.Next(items.Properties().Sum(p => (int)p.Value));
            return items.Properties().FirstOrDefault(p => (pick -= (int)p.Value) < 0)?.Name;
        }

        // Each UDP payload starts with the sender's client id, which ties that client to the endpoint.
        async Task UdpLoop()
        {
            while (true)
            {
                try
                {
                    var datagram = await udp.ReceiveAsync();
                    foreach (var (type, payload) in Wire.Split(datagram.Buffer, datagram.Buffer.Length, out _))
                    {
                        lock (sync)
                        {
                            if (payload.Length >= 4 && clients.TryGetValue(BitConverter.ToUInt32(payload, 0), out var client))
                            {
                                client.Udp = datagram.RemoteEndPoint;
                                if (type == Wire.Ping)
                                    udp.Send(Wire.Pong(payload), client.Udp);
                                else if (type == Wire.Relay && client.Room != null)
                                    Broadcast(client.Room, Wire.Frame(Wire.Relay, payload), client, true);
                            }
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception)
                {
                    // A bad datagram is dropped.
                }
            }
        }

        static JObject ClientJson(Client client)
        {
            return new JObject { ["ID"] = client.Id, ["ClientData"] = client.Data };
        }

        // A null value removes its key, as the game's diffs mean it.
        static void Merge(JObject target, JObject diff)
        {
            foreach (var property in diff.Properties())
            {
                if (property.Value.Type == JTokenType.Null)
                    target.Remove(property.Name);
                else
                    target[property.Name] = property.Value.DeepClone();
            }
        }

        // Over UDP to the clients whose endpoint is known when byUdp, else over TCP.
        void Broadcast(Room room, byte[] frame, Client except, bool byUdp)
        {
            foreach (var client in room.Clients.Where(c => c != except))
            {
                if (byUdp && client.Udp != null)
                    udp.Send(frame, client.Udp);
                else
                    client.Peer.Send(frame);
            }
        }
    }
}
