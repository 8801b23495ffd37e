// Stand-in for the game's matchmaking server (project "kartmm"): TCP on 127.0.0.1. Joiners wait in
// groups by size (ClientData "PlayerCount", else 2); a full group gets the Matchmaking result: a new
// game room on the game server its members' pings favour, a scene, and the matched users. Leaving cancels.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class MatchmakingServer : FrameServer
    {
        public const string Project = "kartmm";

        readonly List<(Peer Peer, JObject Data, int GroupSize)> waiting = new List<(Peer, JObject, int)>();
        readonly Random random = new Random();

        public List<GameServerInfo> GameServers;
        public List<string> Scenes;

        public MatchmakingServer(int port = 6001, List<GameServerInfo> gameServers = null, List<string> scenes = null) : base(port)
        {
            GameServers = gameServers ?? new List<GameServerInfo> { new GameServerInfo { Id = "localhost", Host = "localhost", TcpPort = 6100, UdpPort = 6101 } };
            Scenes = scenes ?? new List<string> { "Track01" };
        }

        protected override void OnClosed(Peer peer)
        {
            waiting.RemoveAll(j => j.Peer == peer);
        }

        protected override void OnFrame(Peer peer, byte type, byte[] payload)
        {
            var json = type == Wire.Command ? Wire.Parse(payload) : null;
            if (json == null || !json.ContainsKey("Room"))
            {
                return;
            }
            if ((string)json["project"] != Project)
            {
                peer.Send(new JObject { ["Error"] = "Matchmaking needs project " + Project });
                return;
            }
            var data = json["ClientData"] as JObject ?? new JObject();
            var joiner = (Peer: peer, Data: data, GroupSize: Math.Max(1, (int?)data["PlayerCount"] ?? 2));
            waiting.RemoveAll(j => j.Peer == peer);
            waiting.Add(joiner);
            var group = waiting.Where(j => j.GroupSize == joiner.GroupSize).Take(joiner.GroupSize).ToList();
            if (group.Count == joiner.GroupSize)
            {
                waiting.RemoveAll(group.Contains);
                Match(group);
            }
        }

        // The game server with the lowest summed ping of the group (ClientData "Pings": [{host, id, ping}]).
        void Match(List<(Peer Peer, JObject Data, int GroupSize)> group)
        {
            var server = GameServers.OrderBy(s => group.Sum(j => (j.Data["Pings"] as JArray)?.FirstOrDefault(p => (string)p["id"] == s.Id)?.Value<int?>("ping") ?? 10000)).First();
            var game = new JObject
            {
                ["Room"] = "match_" + Guid.NewGuid().ToString("N"),
                ["Scene"] = (string)group[0].Data["Scene"] ?? Scenes[random.Next(Scenes.Count)],
                ["MatchFound"] = true,
                ["Server"] = new JObject { ["host"] = server.Host, ["tcpPort"] = server.TcpPort, ["udpPort"] = server.UdpPort }
            };
            var users = new JArray(group.Select(j => j.Data["User"] ?? new JObject()));
            var result = new JObject { ["Matchmaking"] = new JObject { ["Game"] = game, ["Clients"] = users } };
            group.ForEach(j => j.Peer.Send(result));
        }
    }
}
