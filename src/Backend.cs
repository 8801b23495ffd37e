/*
 * Client for the game's HTTP backend: it keeps the current User, signs and sends calls through
 * HttpHelper, and writes any user record returned by the server back into memory and PlayerPrefs.
 * Every public call ends up in Request(BackendRequest). That method queues work while a login is
 * in flight, sets a JSON content type and, once a token exists, adds a hashed authorization
 * header. Each response goes through HandleResponse before the caller's callback, so callbacks
 * already see the updated User. Login must succeed before calls carry a token; Update then sends
 * the queued requests one per frame. Failed highscore posts wait in PlayerPrefs until
 * PostCachedScores resends them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SocialPlatforms;
using Formatting = Newtonsoft.Json.Formatting;

[RequireComponent(typeof(HttpHelper))]
public class Backend : MonoSingleton<Backend>
{
  private const string playerPrefsKey = "user";
  private const string Salt = "YOUR_SALT_HERE";
  /// <summary>
  /// Filled in later by HandleAdId after OnAwake asks for it, so a Login sent before that callback
  /// sends a null advertising id.
  /// </summary>
  public static string AdvertisingId { get; private set; }


  /// <summary>
  /// When non-empty it replaces the hardware identifier in DeviceId; OnAwake also rewrites it from
  /// command-line flags.
  /// </summary>
  public string OverrideDeviceId;
  public string OverrideVersion;
  public ServerType ServerType = global::ServerType.TEST;
  private DateTime sharedUpdated = DateTime.UtcNow;
  public static event Action<bool> OnLogin;
  /// <summary>
  /// Arguments are the success flag, the request path and the round-trip time in milliseconds,
  /// measured from the moment Request handed the call to HttpHelper.
  /// </summary>
  public static event Action<bool, string, double> OnResponse;
  public static event Action OnUnauthorized;
  public static event Action OnBackendUpdate;
  public static event Action OnBanned;
  /// <summary>
  /// Replaced as a whole whenever a response carries a User object; OnAwake clears its Token, so
  /// only a server response can make it authorized.
  /// </summary>
  public User User { get; private set; }

  /// <summary>
  /// Read on every call, so the command-line overrides set in OnAwake apply to all later requests
  /// and auth hashes.
  /// </summary>
  public string DeviceId
  {
    get
    {
      if (!String.IsNullOrEmpty(OverrideDeviceId))
      {
        return OverrideDeviceId;
      }

      return SystemInfo.deviceUniqueIdentifier;
    }
  }

  public string GoogleId
  {
    // Gives an empty string rather than null when the platform user isn't signed in, so the value
    // can always be joined into the auth hash.
    get
    {
      if (!Social.Active.localUser.authenticated)
      {
        return "";
      }

      return Social.Active.localUser.id;
    }
  }

  public string Version
  {
    get
    {
      if (!String.IsNullOrEmpty(OverrideVersion))
      {
        return OverrideVersion;
      }

      return Application.version;
    }
  }

  public bool HasLoggedIn
  {
    // OnAwake nulls the token, so this stays false until a response supplies a user that has a
    // token.
    get { return User != null && !String.IsNullOrEmpty(User.Token); }
  }

  public string BaseUrl
  {
    // Paths are appended directly, so every path passed to Request must start with a slash.
    get { return "http://" + Hosts.BackendHost + ":" + 5000; }
  }


  /// <summary>
  /// True from the moment Login sends until its response arrives; meanwhile Request queues every
  /// other call.
  /// </summary>
  public bool IsLoggingIn { get; private set; }

  public bool IsRequesting { get; private set; }
  /// <summary>
  /// Result of asking for the advertising id; HandleAdId stores the id only when this was true.
  /// </summary>
  private bool adIdAvailable;

  private void HandleAdId(string advertisingId, bool trackingEnabled, string error)
  {
    Debug.Log("advertisingId " + advertisingId + " " + trackingEnabled + " " + error);
    if (adIdAvailable)
    {
      AdvertisingId = advertisingId;
    }
    else
    {
        Debug.LogError("Got callback for ad id but not available");
    }
  }

  public override void OnAwake()
  {
    // AdvertisingId is static, so the request is skipped when an earlier instance already got an
    // id.
    if (String.IsNullOrEmpty(AdvertisingId))
    {
      adIdAvailable = Application.RequestAdvertisingIdentifierAsync(HandleAdId);
      if (!adIdAvailable)
      {
        Debug.LogError("Ad id not available");
      }
      else
      {
        Debug.Log("Ad id is available!");
      }
    }


    // A saved user takes priority over the bundled default. The default is saved at once, so the
    // next launch reads it from PlayerPrefs.
    if (PlayerPrefs.HasKey(playerPrefsKey))
    {
      User = PlayerPrefs.GetString(playerPrefsKey).ParseJson<User>();
    }
    else
    {
      User = GetDefaultUser();
        Debug.Log("Load default user from resources: " + User.GetJsonString());
      SaveLocalUser();
    }

    // Covers saved JSON that parsed to null; the fallback user has id 1 and an offline device id.
    if (User == null)
    {
      User = new User() { Id = 1, Username = "Player", DeviceId = "OfflinePlayer" };
    }

    // Any stored token is dropped, so authenticated calls wait for a fresh Login.
    User.Token = null;

    if (!String.IsNullOrEmpty(OverrideDeviceId))
    {
      Debug.LogError("WARNING! Override deviceid in use: " + OverrideDeviceId);
    }

    if (!String.IsNullOrEmpty(OverrideVersion))
    {
        Debug.LogError("WARNING! Override version in use: " + OverrideVersion);
    }
    
    // The flag "dummy" gives each process a random device id. The flag "stress", or an override
    // that already contains it, does the same with a stress prefix and also spawns a
    // StressTestClient.
    var args = Environment.GetCommandLineArgs();
    if (args != null)
    {
      if (args.Contains("dummy"))
      {
          Debug.LogError("Using dummy device id!");
        OverrideDeviceId = "Dummy_" + Guid.NewGuid();
      }
      if (args.Contains("stress") || (!String.IsNullOrEmpty(OverrideDeviceId) && OverrideDeviceId.Contains("stress")))
      {
          Debug.LogError("Using stress test dummy!");
        this.OverrideDeviceId = "Dummy_stress_" + Guid.NewGuid();
        
        var go = new GameObject("StressTest");
        go.AddComponent<StressTestClient>();
      }
    }
  }

  /// <summary>
  /// Builds a blank user from the Resources text asset, then sets this device's id, id 0 and no
  /// token. It also makes sure UserData is a non-null object, because SaveLocalUser reads it.
  /// </summary>
  public User GetDefaultUser()
  {
    var user = Resources.Load<TextAsset>("Backend/DefaultUser").text.ParseJson<User>();
    user.DeviceId = DeviceId;
    user.Id = 0;
    user.Token = null;
    if (user.UserData == null)
    {
      user.UserData = new JObject();
    }

    return user;
  }

  /// <summary>
  /// Returns the JSON object that is sent as the authorization header. The hash covers salt, device
  /// id, Google id, token, timestamp, request path and body in exactly that order, so the server
  /// must join them the same way. A null body counts as empty, and the path is hashed rather than
  /// the full URL.
  /// </summary>
  private JObject GetAuthHeader(string url, string body)
  {
    body = body ?? "";
    var timestamp = NetUtils.TimestampSeconds();
    var header = new JObject();
    header["DeviceId"] = DeviceId;
    header["GoogleId"] = GoogleId;
    header["Token"] = User.Token;
    // The timestamp goes both into the header and into the hashed string, so the two must hold the
    // same value.
    header["Timestamp"] = timestamp;
    var hash = NetUtils.Hash(Salt + DeviceId + GoogleId + User.Token + timestamp + url + body);
    header["Hash"] = hash;
    return header;
  }


  public void Request(string url, Action<HttpRequest> callback, JObject body,
    Dictionary<string, string> headers = null)
  {
    // The body is written without whitespace; a null JObject throws here before anything is sent.
    Request(url, callback, body.ToString(Formatting.None), headers);
  }

  /// <summary>
  /// A null body makes HttpHelper send a GET; any non-null body makes it a POST.
  /// </summary>
  public void Request(string path, Action<HttpRequest> callback, string body = null,
    Dictionary<string, string> headers = null)
  {
    Request(new BackendRequest()
    {
      path = path,
      callback = callback,
      body = body,
      headers = headers
    });
  }


  /// <summary>
  /// Central send path; every overload and helper below ends here.
  /// </summary>
  public void Request(BackendRequest request)
  {
    // During login the request is stored unsigned. Headers are only added when Update sends it
    // again, so it then carries the new token.
    if (IsLoggingIn)
    {
      Debug.Log("Login request active, add to log");
      WaitingRequests.Enqueue(request);
      return;
    }

    if (request.headers == null)
    {
      request.headers = new Dictionary<string, string>();
    }

    request.headers["content-type"] = "application/json";
    // Before login no authorization header is sent at all.
    if (HasLoggedIn)
    {
      request.headers["authorization"] =
        GetAuthHeader(request.path, request.body).ToString(Formatting.None);
    }

    var url = BaseUrl + request.path;
    var startTime = DateTime.UtcNow;
    MonoSingleton<HttpHelper>.Instance.Request(url, (HttpRequest req) =>
    {
      IsRequesting = false;
      if (OnResponse != null)
      {
        OnResponse.Invoke(req.IsSuccess, request.path, (DateTime.UtcNow - startTime).TotalMilliseconds);
      }

      // HandleResponse runs before the caller's callback so the caller sees the updated User. It
      // is skipped here only when the callback is HandleResponse itself, which avoids running it
      // twice.
      if (request.callback == null || request.callback != HandleResponse)
      {
        HandleResponse(req);
      }

      // On a 401 the caller's callback is withheld and HandleResponse raises OnUnauthorized
      // instead. The login path is exempt, so Login's callback always runs and clears IsLoggingIn.
      if (req.Request.responseCode != 401 || request.path == "/user/login")
      {
        if (request.callback != null)
          request.callback.Invoke(req);
      }
    }, request.body, request.headers);

    IsRequesting = true;
  }

  /// <summary>
  /// Holds everything needed to send a call or send it again. Headers are filled in at send time,
  /// so a queued instance is signed when it is dequeued.
  /// </summary>
  public class BackendRequest
  {
    public string path;

    public Action<HttpRequest> callback;
    public string body;
    public Dictionary<string, string> headers;
  }

  /// <summary>
  /// Calls made during a login; Update sends them one per frame.
  /// </summary>
  private Queue<BackendRequest> WaitingRequests = new Queue<BackendRequest>();
  private const string HighscoreCacheKey = "highscoreCache";
  /// <summary>
  /// Keyed by path plus query string. The body is not part of the key, so calls with different
  /// bodies to the same path share one entry.
  /// </summary>
  private Dictionary<string, CachedItem<HttpRequest>> ResponseCache = new Dictionary<string, CachedItem<HttpRequest>>();

  /// <summary>
  /// Serves a stored successful response for up to 30 seconds per path instead of asking the
  /// server. A new entry starts empty, so the first call always goes out. Only successes are
  /// stored, so after a failure the next call tries again.
  /// </summary>
  public void CachedRequest(string url, Action<HttpRequest> callback, string body = null,
    Dictionary<string, string> headers = null)
  {
    CachedItem<HttpRequest> response;
    if (ResponseCache.ContainsKey(url))
    {
      response = ResponseCache[url];
    }
    else
    {
      response = ResponseCache[url] = new CachedItem<HttpRequest>((HttpRequest)null);
      response.CacheTimeSeconds = 30;
    }

    if (!response.HasValue || response.ShouldUpdate)
    {
      Request(url, req =>
      {
        if (req.IsSuccess)
        {
          response.Item = req;
        }

        callback.Invoke(req);
      }, body, headers);
    }
    else
    {
      Debug.Log("Cached request from cache: " + url);
      callback.Invoke(response.Item);
    }
  }

  public void CachedRequest(string url, Action<HttpRequest> callback, JObject body,
    Dictionary<string, string> headers = null)
  {
    CachedRequest(url, callback, body.ToString(Formatting.None), headers);
  }

  /// <summary>
  /// Only a JSON object with a User key changes state. Each QuestTimers value is added as seconds
  /// to the current time, so 90 becomes a time 90 seconds from now, and the record is then saved
  /// the same way SaveLocalUser does. Any exception, for example from unparsable JSON, is logged
  /// and swallowed, so the caller's callback still runs.
  /// </summary>
  private void HandleResponse(HttpRequest request)
  {
    try
    {
      if (!request.IsError)
      {
        if (request.ResponseJsonToken != null && request.ResponseJsonToken is JObject)
        {
          if (request.ResponseJsonObject.ContainsKey("User"))
          {
            User = request.ResponseJsonObject.GetValue<JObject>("User").ToObject<User>();
            User.QuestTimersDate = User.QuestTimers.Select(qt => DateTime.UtcNow.AddSeconds(qt)).ToList();
            var json = User.GetJsonString().ParseJson();
            // UserData is stored as a JSON string inside the saved record, not as a nested object.
            json["UserData"] = json.GetValue<JObject>("UserData").GetJsonString();
            PlayerPrefs.SetString(playerPrefsKey, json.GetJsonString());
            PlayerPrefs.Save();
            if (OnBackendUpdate != null)
            {
              OnBackendUpdate.Invoke();
            }

              Debug.Log("Updated user info! Raw: " + request.Response + "\n" + request.Request.url);
          }
        }
      }
      else
      {
        // The ban check comes first, so a BANNED body with a 401 status raises only OnBanned.
        if (request.Request.downloadHandler.text == "BANNED")
        {
          if (OnBanned != null)
          {
            OnBanned.Invoke();
          }
        }
        else if (request.Request.responseCode == 401)
        {
          if (OnUnauthorized != null)
          {
            OnUnauthorized.Invoke();
          }
        }
      }
    }
    catch (Exception e)
    {
      Debug.LogException(e);
    }
  }

  /// <summary>
  /// IsLoggingIn is set after Request returns, so the login call itself is sent instead of queued.
  /// The response callback clears it whatever the outcome. On success HandleResponse has already
  /// replaced User, and with it the token, before OnLogin fires.
  /// </summary>
  public void Login(Action<HttpRequest> callback = null)
  {
    var body = new JObject();
    body["Id"] = User.Id;
    body["DeviceId"] = DeviceId;
    body["Version"] = Version;
    body["GoogleId"] = GoogleId;
    body["AdvertisingId"] = AdvertisingId;
      Debug.Log("Login with " + body.ToString());
    Request("/user/login", (req) =>
    {
      IsLoggingIn = false;
      if (OnLogin != null)
      {
        OnLogin.Invoke(req.IsSuccess);
      }

      if (callback != null)
      {
        callback.Invoke(req);
      }
    }, body);
    IsLoggingIn = true;
  }

  public void PostHighscore(string leaderboard, string filter, float score, byte[] metadata,
    Action<HttpRequest> callback = null)
  {
    var data = new JObject();
    data["Leaderboard"] = leaderboard;
    data["Filter"] = filter;
    data["Score"] = score;
    // Json.NET writes the byte array as a base64 string when the body is serialized.
    data["Metadata"] = metadata;
    Request("/highscore/post", req =>
    {
      if (!req.IsSuccess)
      {
          Debug.LogError("Could not post highscore, save to disk");
        // The exact payload is kept so that PostCachedScores can resend it unchanged.
        AddToScoreCache(data);
      }

      if (callback != null)
      {
        callback.Invoke(req);
      }
    }, data);
  }

  /// <summary>
  /// Reads, changes and writes back the whole array in PlayerPrefs. Errors are only logged, so a
  /// failed save loses that score.
  /// </summary>
  void AddToScoreCache(JObject item)
  {
    try
    {
      var cache = PostScoreCache;
      cache.Add(item);
      PostScoreCache = cache;
    }
    catch (Exception e)
    {
      Debug.LogException(e);
    }
  }

  /// <summary>
  /// Sends stored scores oldest first, one at a time. Each success removes index 0 and starts the
  /// next send; a failure stops the chain and keeps the item. With three entries where the second
  /// fails, one is removed and two remain. The cache is read again after each success, so scores
  /// added in the meantime are kept.
  /// </summary>
  public void PostCachedScores()
  {
    var cache = PostScoreCache;
    if (cache.Count > 0)
    {
      var next = cache[0] as JObject;
      Request("/highscore/post", req =>
      {
        if (!req.IsSuccess)
        {
          Debug.LogError("Could not post highscore from disk cache, try again later");
          return;
        }

        Debug.Log("Successfully posted highscore from cache!");
        cache = PostScoreCache;
        cache.RemoveAt(0);
        PostScoreCache = cache;
        PostCachedScores();
      }, next);
    }
  }

  /// <summary>
  /// Stored as a compact JSON array string, and a missing key reads as an empty array. Every get
  /// parses a fresh copy, so changes only last once they are assigned back.
  /// </summary>
  private JArray PostScoreCache
  {
    get { return PlayerPrefs.GetString(HighscoreCacheKey, "[]").ParseJson<JArray>(); }
    set
    {
      PlayerPrefs.SetString(HighscoreCacheKey, value.ToString(Formatting.None));
      PlayerPrefs.Save();
    }
  }


  public void SaveUserData(JObject userData, Action<HttpRequest> callback = null)
  {
    // The user data object becomes the POST body unchanged.
    Request("/user/save", callback, userData);
  }

  public void UpdateUsername(string newUsername, Action<HttpRequest> callback)
  {
    var body = new JObject();
    body["Username"] = newUsername;
    Request("/user/update", callback, body);
  }

  public void ListHighscores(string leaderboard, string filter, string country, int start, int count,
    Action<HttpRequest> callback = null)
  {
    // Goes through the 30-second cache, so repeated calls with the same arguments within that time
    // return the same page.
    CachedRequest(
      "/highscore/list?leaderboard=" + leaderboard + "&filter=" + filter + "&start=" + start + "&count=" + count +
      "&country=" + country, callback);
  }


  public void ListHighscoresAtMe(string leaderboard, string filter, string country, int start, int count,
    Action<HttpRequest> callback = null)
  {
    CachedRequest(
      "/highscore/list/me?leaderboard=" + leaderboard + "&filter=" + filter + "&start=" + start + "&count=" + count +
      "&country=" + country, callback);
  }


  public void ListRanks(string country, int start, int count, Action<HttpRequest> callback = null)
  {
    CachedRequest(
      "/highscore/rank/list" + "?start=" + start + "&count=" + count + "&country=" + country, callback);
  }


  public void ListRanksAtMe(string country, int start, int count, Action<HttpRequest> callback = null)
  {
    CachedRequest(
      "/highscore/rank/list/me" + "?start=" + start + "&count=" + count + "&country=" + country, callback);
  }

  public void GetHighscoreMetadata(string scoreId, Action<HttpRequest> callback = null)
  {
    CachedRequest("/highscore/metadata/" + scoreId, callback);
  }


  public void Purchase(string itemId, Action<HttpRequest> callback = null)
  {
    // Sent without a body, so HttpHelper sends it as a GET; the item id travels in the path.
    Request("/economy/purchase/" + itemId, callback);
  }


  public void PurchaseRealmoney(string itemId, string receipt,
    Action<HttpRequest> callback = null)
  {
    // The receipt must be a JSON string; it is parsed and sent as the POST body.
    Request("/economy/purchase/" + itemId, callback, receipt.ParseJson());
  }


  public void PurchaseBlueprint(string carId, Action<HttpRequest> callback = null)
  {
    Request("/economy/purchase/blueprint/" + carId, callback);
  }


  public void PurchasePart(string carId, Action<HttpRequest> callback = null)
  {
    Request("/economy/purchase/part/" + carId, callback);
  }

  public void UpgradeCar(string carId, int upgradeId,
    Action<HttpRequest> callback = null)
  {
    Request("/economy/upgrade/" + carId + "/" + upgradeId, callback);
  }

  public void UpgradePerk(string carId, string perkName,
    Action<HttpRequest> callback = null)
  {
    Request("/economy/perk/" + carId + "/" + perkName, callback);
  }


  public void PurchaseCarSkin(string skinName, Action<HttpRequest> callback = null)
  {
    Request("/economy/skin/car/" + skinName, callback);
  }


  public void PurchaseSkin(string skinName, Action<HttpRequest> callback = null)
  {
    Request("/economy/skin/" + skinName, callback);
  }


  public void StartOpenChest(int chestId, Action<HttpRequest> callback = null)
  {
    Request("/economy/chest/start/" + chestId, callback);
  }


  public void OpenChest(int chestId, Action<HttpRequest> callback = null)
  {
    Request("/economy/chest/open/" + chestId, callback);
  }

  public void ClaimOnetimeChest(string chestId, Action<HttpRequest> callback = null)
  {
    Request("/economy/chest/onetime/" + chestId, callback);
  }

  public void VideoUpgrade(string chestName, Action<HttpRequest> callback = null)
  {
    Request("/economy/chest/video/" + chestName, callback);
  }

  public void ClaimDailyDeal(int dealIndex, Action<HttpRequest> callback = null)
  {
    Request("/economy/dailydeal/" + dealIndex, callback);
  }

  public void GetShared(Action<HttpRequest> callback = null)
  {
    Request("/shared", callback);
  }

  public void GetServers(Action<HttpRequest> callback = null)
  {
    Request("/servers", callback);
  }

  public void GetServers(string region, Action<HttpRequest> callback = null)
  {
    Request("/servers/region/" + region, callback);
  }

  public void AddFriend(int userId, Action<HttpRequest> callback = null)
  {
    Request("/user/friend/add/" + userId, callback);
  }

  public void ConfirmFriend(int friendId, Action<HttpRequest> callback = null)
  {
    Request("/user/friend/confirm/" + friendId, callback);
  }

  public void DeclineFriend(int friendId, Action<HttpRequest> callback = null)
  {
    Request("/user/friend/decline/" + friendId, callback);
  }

  public void ClaimMainQuest(Action<HttpRequest> callback = null)
  {
    Request("/user/quest/claim/main", callback);
  }

  public void ClaimQuest(int questId, Action<HttpRequest> callback = null)
  {
    Request("/user/quest/claim/" + questId, callback);
  }

  public void ClaimCareerChest(int cup, int race, int bits, Action<HttpRequest> callback = null)
  {
    Request("/economy/career/" + cup + "/" + race + "/" + bits, callback);
  }


  public void UserProfile(int userID, Action<HttpRequest> callback = null)
  {
    Request("/user/profile/" + userID, callback);
  }

  public void EarlyChestOpen(int chestId, Action<HttpRequest> callback = null)
  {
    Request("/economy/chest/early/" + chestId, callback);
  }

  public void CheatingDetected(string reason, Action<HttpRequest> callback = null)
  {
    // The reason is sent in a body, which makes this a POST.
    var body = new JObject();
    body["reason"] = reason;
    Request("/user/cheat", callback, body);
  }

  /// <summary>
  /// Writes the in-memory user with UserData turned into a JSON string, the same layout
  /// HandleResponse saves.
  /// </summary>
  public void SaveLocalUser()
  {
    var json = User.GetJsonString().ParseJson();
    json["UserData"] = json.GetValue<JObject>("UserData").GetJsonString();

    PlayerPrefs.SetString(playerPrefsKey, json.GetJsonString());
    PlayerPrefs.Save();
  }

  /// <summary>
  /// Sends at most one queued request per frame, and only when a token exists and no login is
  /// pending; until then queued calls keep waiting.
  /// </summary>
  private void Update()
  {
    if (HasLoggedIn && !IsLoggingIn)
    {
      if (WaitingRequests.Count > 0)
      {
        Debug.Log("Request from queue...");
        Request(WaitingRequests.Dequeue());
      }
    }
    else
    {
      return;
    }
  }
}
