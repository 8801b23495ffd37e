// Stand-in for the game's backend server: JSON over HTTP (System.Net.HttpListener) on localhost,
// checking the authorization header as the game's Backend.cs signs it, answering from BackendStore.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class GameServerInfo
    {
        public string Id;
        public string Host;
        public int TcpPort;
        public int UdpPort;
        public string Region = "local";
    }

    public class BackendServer : IDisposable
    {
        const string Salt = "YOUR_SALT_HERE";

        readonly HttpListener listener = new HttpListener();

        public int Port { get; private set; }
        public BackendStore Store { get; private set; }
        public List<GameServerInfo> GameServers = new List<GameServerInfo>
        {
            new GameServerInfo { Id = "localhost", Host = "localhost", TcpPort = 6100, UdpPort = 6101 }
        };

        // Pass the store of a stopped server to start again with what it held.
        public BackendServer(int port = 5000, BackendStore store = null)
        {
            Port = port;
            Store = store ?? new BackendStore();
        }

        // One backend per process: a new one replaces one left running (a test whose setup failed).
        static BackendServer running;

        public void Start()
        {
            running?.Stop();
            running = this;
            // "localhost" binds the first address it resolves to (127.0.0.1 or ::1); loopback only.
            listener.Prefixes.Add("http://localhost:" + Port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
            listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            int status;
            string text;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                lock (Store)
                {
                    (status, text) = Handle(context.Request, body);
                }
            }
            catch (Exception e)
            {
                (status, text) = (e is JsonException || e is FormatException || e is ArgumentException ? 400 : 500, e.Message);
            }
            try
            {
                var response = context.Response;
                var bytes = Encoding.UTF8.GetBytes(text);
                response.StatusCode = status;
                response.ContentType = status == 200 ? "application/json" : "text/plain";
                if (status == 200 && bytes.Length > 1024 && (context.Request.Headers["accept-encoding"] ?? "").Contains("gzip"))
                {
                    var packed = new MemoryStream();
                    using (var gzip = new GZipStream(packed, CompressionMode.Compress))
                    {
                        gzip.Write(bytes, 0, bytes.Length);
                    }
                    bytes = packed.ToArray();
                    response.AddHeader("Content-Encoding", "gzip");
                }
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away or the server stopped.
            }
        }

        (int, string) Handle(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path == "/user/login")
            {
                var login = JObject.Parse(body);
                var found = Store.Login((string)login["DeviceId"], (string)login["GoogleId"]);
                return found.Banned ? (403, "BANNED") : Ok("User", found.ToJson(true));
            }
            var user = Authorize(request, body);
            if (user == null)
            {
                return (401, "Unauthorized");
            }
            if (user.Banned)
            {
                return (403, "BANNED");
            }
            var query = request.QueryString;
            switch (path)
            {
                case "/user/save":
                    foreach (var property in JObject.Parse(body).Properties())
                    {
                        user.UserData[property.Name] = property.Value;
                    }
                    return Ok("User", user.ToJson(true));
                case "/shared":
                    return (200, Store.Shared.ToString(Formatting.None));
                case "/servers":
                    return (200, JArray.FromObject(GameServers).ToString(Formatting.None));
                case "/highscore/post":
                    return PostScore(user, JObject.Parse(body));
                case "/highscore/list":
                case "/highscore/list/me":
                    var board = Store.Board(query["leaderboard"] ?? "", query["filter"], query["country"]);
                    return Page(board, s => ScoreJson(s), board.FindIndex(s => s.UserId == user.Id), path.EndsWith("/me"), query);
                case "/highscore/rank/list":
                case "/highscore/rank/list/me":
                    var ranks = Store.Ranks(query["country"]);
                    return Page(ranks, u => u.ToJson(false), ranks.IndexOf(user), path.EndsWith("/me"), query);
                case "/user/quest/claim/main":
                    if (user.QuestCounter < 10)
                    {
                        return (400, "Main quest not completed");
                    }
                    var reward = (string)Store.Shared.SelectToken("Quests.MainQuestReward.typeInfo");
                    return Chest(user, reward, () => user.QuestCounter = 0);
            }
            if (parts.Length == 3 && path.StartsWith("/user/profile/"))
            {
                var other = Store.GetUser(int.Parse(parts[2]));
                return other == null ? (404, "No such user") : Ok("Profile", other.ToJson(false));
            }
            if (parts.Length == 3 && path.StartsWith("/highscore/metadata/"))
            {
                var score = Store.GetScore(int.Parse(parts[2]));
                return score == null || score.Metadata == null ? (404, "No such score") : (200, score.Metadata);
            }
            if (parts.Length == 4 && path.StartsWith("/economy/chest/onetime/"))
            {
                if (user.ClaimedChests.Contains(parts[3]))
                {
                    return (400, "Chest already claimed");
                }
                return Chest(user, parts[3], () => user.ClaimedChests.Add(parts[3]));
            }
            if (parts.Length == 4 && path.StartsWith("/user/quest/claim/"))
            {
                if (!user.ClaimedQuests.Add(parts[3]))
                {
                    return (400, "Quest already claimed");
                }
                user.QuestCounter++;
                return Ok("User", user.ToJson(true));
            }
            if (parts.Length == 5 && path.StartsWith("/economy/career/"))
            {
                return Career(user, int.Parse(parts[2]), int.Parse(parts[3]), int.Parse(parts[4]));
            }
            if (path.StartsWith("/economy/purchase/"))
            {
                return (402, "Payment required: purchases are not served");
            }
            return (404, "Not found");
        }

        // The header as Backend.GetAuthHeader makes it; the path is the one the client signed, with
        // its query, as sent (or unescaped, in case the client's URL class escaped it).
        BackendUser Authorize(HttpListenerRequest request, string body)
        {
            try
            {
                var header = JObject.Parse(request.Headers["authorization"] ?? "");
                var user = Store.FindByToken((string)header["Token"]);
                var timestamp = ((double)header["Timestamp"]).ToString(CultureInfo.InvariantCulture);
                var signed = Salt + (string)header["DeviceId"] + (string)header["GoogleId"] + (string)header["Token"] + timestamp;
                var hash = (string)header["Hash"];
                if (user != null && (Hash(signed + request.RawUrl + body) == hash || Hash(signed + Uri.UnescapeDataString(request.RawUrl) + body) == hash))
                {
                    return user;
                }
            }
            catch (Exception)
            {
                // A missing or malformed header is unauthorized.
            }
            return null;
        }

        static string Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        static (int, string) Ok(string key, JToken value, JToken chest = null)
        {
            var o = new JObject { [key] = value };
            if (chest != null)
            {
                o["Chest"] = chest;
            }
            return (200, o.ToString(Formatting.None));
        }

        // Metadata comes as base64 (a byte[] in a JObject): the UTF-8 text of the ghost's JSON.
        (int, string) PostScore(BackendUser user, JObject post)
        {
            var packed = (string)post["Metadata"];
            string metadata = null;
            if (!String.IsNullOrEmpty(packed))
            {
                metadata = Encoding.UTF8.GetString(Convert.FromBase64String(packed));
                JObject.Parse(metadata);
            }
            var score = Store.PostScore(user, (string)post["Leaderboard"] ?? "", (string)post["Filter"] ?? "", (float)post["Score"], metadata, out int rank);
            return (200, new JObject { ["Id"] = score.Id, ["Rank"] = rank }.ToString(Formatting.None));
        }

        JObject ScoreJson(BackendScore score)
        {
            return new JObject
            {
                ["Id"] = score.Id, ["Name"] = score.Leaderboard, ["Filter"] = score.Filter, ["Score"] = score.Score,
                ["Created"] = score.Created, ["Metadata"] = score.Metadata, ["User"] = Store.GetUser(score.UserId).ToJson(false)
            };
        }

        // "/me" pages start about half a page above the user's own place.
        static (int, string) Page<T>(List<T> list, Func<T, JObject> json, int mine, bool me, System.Collections.Specialized.NameValueCollection query)
        {
            int count = Math.Clamp(int.TryParse(query["count"], out int c) ? c : 100, 1, 100);
            int start = Math.Max(0, int.TryParse(query["start"], out int s) ? s : 0);
            if (me)
            {
                start = Math.Max(0, mine - count / 2);
            }
            var page = new JArray(list.Skip(start).Take(count).Select(json));
            return (200, new JObject { ["start"] = start, ["scores"] = page }.ToString(Formatting.None));
        }

        (int, string) Chest(BackendUser user, string name, Action claimed)
        {
            var chest = Store.OpenChest(user, name);
            if (chest == null)
            {
                return (404, "No such chest: " + name);
            }
            claimed();
            return Ok("User", user.ToJson(true), chest);
        }

        // Career goal bits per cup and race: UserData.CAREER[cup][race], OR-ed with what was there.
        (int, string) Career(BackendUser user, int cup, int race, int bits)
        {
            if (cup < 0 || race < 0 || cup > 100 || race > 100)
            {
                return (400, "Bad cup or race");
            }
            if (!(user.UserData["CAREER"] is JArray cups))
            {
                user.UserData["CAREER"] = cups = new JArray();
            }
            while (cups.Count <= cup)
            {
                cups.Add(new JArray());
            }
            var races = (JArray)cups[cup];
            while (races.Count <= race)
            {
                races.Add(0);
            }
            races[race] = (int)races[race] | bits;
            return Ok("User", user.ToJson(true));
        }
    }
}
