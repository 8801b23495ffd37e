// Stand-in for the game's backend server: what it holds in memory (users, tokens, scores with their
// ghosts, quests, chests, career bits) and the shared config read from Backend/shared.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class BackendUser
    {
        public int Id;
        public string Username;
        public string DeviceId;
        public string GoogleId = "";
        public string Token;
        public string Country = "";
        public int SkillRating;
        public float QuestCounter;
        public List<double> QuestTimers = new List<double>();
        public List<string> ClaimedChests = new List<string>();
        public HashSet<string> ClaimedQuests = new HashSet<string>();
        public JObject UserData;
        public bool Banned;

        public JObject ToJson(bool own)
        {
            var o = new JObject { ["Id"] = Id, ["Username"] = Username, ["Country"] = Country, ["SkillRating"] = SkillRating };
            if (own)
            {
                o["DeviceId"] = DeviceId;
                o["Token"] = Token;
            }
            o["QuestCounter"] = QuestCounter;
            o["QuestTimers"] = new JArray(QuestTimers);
            o["ClaimedChests"] = new JArray(ClaimedChests);
            o["UserData"] = UserData.DeepClone();
            return o;
        }
    }

    public class BackendScore
    {
        public int Id;
        public int UserId;
        public string Leaderboard;
        public string Filter;
        public float Score;
        public DateTime Created;
        public string Metadata;
    }

    public class BackendStore
    {
        readonly List<BackendUser> users = new List<BackendUser>();
        readonly List<BackendScore> scores = new List<BackendScore>();
        readonly Random random = new Random();
        int nextScoreId = 1;

        public JObject Shared { get; private set; }

        public BackendStore(string sharedPath = null)
        {
            sharedPath = sharedPath ?? Path.Combine(Path.GetDirectoryName(typeof(BackendStore).Assembly.Location), "Backend", "shared.json");
            Shared = JObject.Parse(File.ReadAllText(sharedPath));
            Shared.Remove("_comment");
        }

        public BackendUser Login(string deviceId, string googleId)
        {
            lock (this)
            {
                BackendUser user = null;
                if (!String.IsNullOrEmpty(googleId))
                {
                    user = users.FirstOrDefault(u => u.GoogleId == googleId);
                }
                if (user == null)
                {
                    user = users.FirstOrDefault(u => u.DeviceId == deviceId && (String.IsNullOrEmpty(googleId) || u.GoogleId == ""));
                    if (user != null && !String.IsNullOrEmpty(googleId))
                    {
                        user.GoogleId = googleId;
                    }
                }
                if (user == null)
                {
                    user = new BackendUser { Id = users.Count + 1, DeviceId = deviceId, GoogleId = googleId ?? "" };
                    user.Username = "Player" + user.Id;
                    user.UserData = JObject.Parse("{\"KART\": {\"id\": \"kart01\", \"skin\": \"default\", \"upgrades\": [0, 0, 0, 0]}, "
                        + "\"CHARACTER\": {}, \"PlayerStats\": {\"HighestTrophies\": 0}}");
                    users.Add(user);
                }
                user.Token = Guid.NewGuid().ToString("N");
                return user;
            }
        }

        public BackendUser GetUser(int id)
        {
            lock (this)
            {
                return users.FirstOrDefault(u => u.Id == id);
            }
        }

        public BackendUser FindByToken(string token)
        {
            lock (this)
            {
                return String.IsNullOrEmpty(token) ? null : users.FirstOrDefault(u => u.Token == token);
            }
        }

        public void Ban(int userId, bool banned = true)
        {
            Change(userId, u => u.Banned = banned);
        }

        public void Change(int userId, Action<BackendUser> change)
        {
            lock (this)
            {
                change(users.First(u => u.Id == userId));
            }
        }

        public BackendScore GetScore(int id)
        {
            lock (this)
            {
                return scores.FirstOrDefault(s => s.Id == id);
            }
        }

        // The user's best time per leaderboard is kept; answers that best and its rank (from 1).
        public BackendScore PostScore(BackendUser user, string leaderboard, string filter, float score, string metadata, out int rank)
        {
            lock (this)
            {
                var best = scores.FirstOrDefault(s => s.UserId == user.Id && s.Leaderboard == leaderboard);
                if (best == null || score < best.Score)
                {
                    scores.Remove(best);
                    best = new BackendScore { Id = nextScoreId++, UserId = user.Id, Leaderboard = leaderboard, Filter = filter, Score = score, Created = DateTime.UtcNow, Metadata = metadata };
                    scores.Add(best);
                }
                rank = Board(leaderboard, "", "").IndexOf(best) + 1;
                return best;
            }
        }

        public List<BackendScore> Board(string leaderboard, string filter, string country)
        {
            lock (this)
            {
                return scores.Where(s => s.Leaderboard == leaderboard && (String.IsNullOrEmpty(filter) || s.Filter == filter)
                        && (String.IsNullOrEmpty(country) || GetUser(s.UserId).Country == country))
                    .OrderBy(s => s.Score).ThenBy(s => s.Created).ToList();
            }
        }

        public List<BackendUser> Ranks(string country)
        {
            lock (this)
            {
                return users.Where(u => String.IsNullOrEmpty(country) || u.Country == country)
                    .OrderByDescending(u => u.SkillRating).ThenBy(u => u.Id).ToList();
            }
        }

        // Rolls a chest type of the shared config: each drop is a list of choices, one is taken, its
        // amount between min and max; currencies and blueprints are added to the user's data.
        public JObject OpenChest(BackendUser user, string name)
        {
            lock (this)
            {
                var type = Shared.Value<JArray>("ChestTypes").OfType<JObject>().FirstOrDefault(c => (string)c["Name"] == name);
                if (type == null)
                {
                    return null;
                }
                var rewards = new JArray();
                foreach (JArray drop in type.Value<JArray>("Drops"))
                {
                    var choice = (JObject)drop[random.Next(drop.Count)];
                    var kind = (string)choice["type"];
                    var info = (string)choice["typeInfo"] ?? "";
                    var amount = random.Next((int)choice["min"], (int)choice["max"] + 1);
                    if (kind == "BLUEPRINT" && info == "")
                    {
                        var karts = Shared.Value<JObject>("Blueprints").Properties().ToList();
                        info = karts[random.Next(karts.Count)].Name;
                    }
                    if (kind == "CURRENCY")
                    {
                        Add(user.UserData, amount, "Currencies", info);
                    }
                    else if (kind == "BLUEPRINT")
                    {
                        Add(user.UserData, amount, "Karts", info, "Blueprints");
                    }
                    rewards.Add(new JObject { ["type"] = kind, ["typeInfo"] = info, ["amount"] = amount });
                }
                return new JObject { ["Name"] = name, ["Rewards"] = rewards };
            }
        }

        static void Add(JObject o, int amount, params string[] path)
        {
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(o[path[i]] is JObject next))
                {
                    o[path[i]] = next = new JObject();
                }
                o = next;
            }
            var last = path[path.Length - 1];
            o[last] = (o[last]?.Type == JTokenType.Integer ? (int)o[last] : 0) + amount;
        }
    }
}
