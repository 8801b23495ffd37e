/*
 * Starts the game against a local BackendServer and checks login, the saved user, backend requests
 * and the sign-in button. Each test gets its own server and its own temporary prefs file. Start
 * resets StandIn, points PlayerPrefs at that file, builds the start scene and waits until the user
 * is logged in and the main menu is active. Running Start again with the same file stands for a
 * restart of the game. Call turns a callback request into a blocking wait, and the user, token and
 * data are checked against the server's store.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The start, the backend requests and the sign-in button, against the stand-in backend.
public class StartTests : IDisposable
{
    readonly BackendServer server = new BackendServer();
    /// <summary>
    /// A fresh name per test, so no test finds a user saved by another; the file is deleted in
    /// Dispose.
    /// </summary>
    readonly string prefs = Path.Combine(Path.GetTempPath(), "kart-prefs-" + Guid.NewGuid() + ".json");

    public StartTests()
    {
        server.Start();
        Start();
    }

    public void Dispose()
    {
        StandIn.Reset();
        server.Dispose();
        File.Delete(prefs);
    }

    void Start()
    {
        StandIn.Reset();
        PlayerPrefs.StandInFile = prefs;
        StartScene.Build();
        // Both conditions must hold within 20 s of game time: logged in, and the mainmenu scene
        // active.
        Assert.True(StandIn.RunUntil(() => Backend.Instance.HasLoggedIn && SceneManager.GetActiveScene().name == "mainmenu", 20f));
    }

    static HttpRequest Call(Action<Action<HttpRequest>> request)
    {
        HttpRequest result = null;
        // The callback stores the finished request; the wait fails the test if none arrives within
        // 20 s.
        request(req => result = req);
        Assert.True(StandIn.RunUntil(() => result != null, 20f));
        return result;
    }

    [Fact]
    public void StartLogsInOpensTheMenuAndASecondStartReloadsTheSavedUser()
    {
        var id = User.Me.Id;
        // A logged-in user has a positive id and the same token the server stored for it.
        Assert.True(id > 0);
        Assert.Equal(User.Me.Token, server.Store.GetUser(id).Token);
        // The user is saved in prefs as JSON with its token, which is what lets the second Start
        // log back in as the same user.
        Assert.Contains("\"Token\"", PlayerPrefs.GetString("user"));
        Assert.True(StandIn.RunUntil(() => Shared.Instance.Data.ContainsKey("Settings"), 20f));
        // The shared settings come from the server, and its matchmaking player count is 2.
        Assert.Equal(2, Shared.Instance.Data.GetValue<JObject>("Settings").GetValue<JObject>("Matchmaking").GetValue<int>("PlayerCount"));

        var kart = new JObject { ["id"] = "kart02" };
        User.Me.ChangeUserData("KART", kart);
        // The changed KART data is sent to the server before the restart.
        Call(cb => Backend.Instance.SaveUserData(new JObject(), cb));

        Start();
        // After a restart the same id comes back with the kart saved before it.
        Assert.Equal(id, User.Me.Id);
        Assert.Equal("kart02", User.Me.UserData.GetValue<JObject>("KART").GetValue<string>("id"));
    }

    [Fact]
    public void BackendRequestsAreSignedCachedAndReplaceTheUser()
    {
        var before = Backend.Instance.User;
        var saved = Call(cb => Backend.Instance.SaveUserData(new JObject { ["Color"] = "red" }, cb));
        Assert.True(saved.IsSuccess);
        // Saving user data replaces Backend.Instance.User with a new object, not an edited one.
        Assert.NotSame(before, Backend.Instance.User);
        Assert.Equal("red", User.Me.UserData.GetValue<string>("Color"));
        Assert.Equal("red", server.Store.GetUser(User.Me.Id).UserData.GetValue<string>("Color"));

        var first = Call(cb => Backend.Instance.CachedRequest("/shared", cb));
        var second = Call(cb => Backend.Instance.CachedRequest("/shared", cb));
        // A second cached request for the same path returns the very same request object.
        Assert.Same(first, second);

        var other = server.Store.Login("other-device", "");
        var profile = new User { Id = other.Id };
        User fetched = null;
        // Fetching by id loads another user's profile without changing who is logged in.
        profile.FetchUserData(u => fetched = u);
        Assert.True(StandIn.RunUntil(() => fetched != null, 20f));
        Assert.Equal(other.Username, fetched.Username);
        Assert.NotEqual(other.Id, User.Me.Id);

        var unauthorized = 0;
        var banned = 0;
        Action onUnauthorized = () => unauthorized++;
        Action onBanned = () => banned++;
        Backend.OnUnauthorized += onUnauthorized;
        Backend.OnBanned += onBanned;
        try
        {
            var token = User.Me.Token;
            User.Me.Token = "forged";
            // With a bad token the server answers 401; OnUnauthorized is raised once, and the
            // callback must not be reached.
            Backend.Instance.SaveUserData(new JObject(), req => throw new Exception("a 401 reaches no callback"));
            Assert.True(StandIn.RunUntil(() => unauthorized == 1, 20f));
            User.Me.Token = token;

            // A login answered 401 still ends the login, so a request queued behind it is sent.
            using (var refuse = new HttpListener())
            {
                refuse.Prefixes.Add("http://localhost:5000/user/login/");
                refuse.Start();
                // Answers the single request to the login path with 401 and closes the response.
                refuse.GetContextAsync().ContinueWith(t => { t.Result.Response.StatusCode = 401; t.Result.Response.Close(); });
                Startup.Instance.BackendLogin();
                Assert.True(Call(cb => Backend.Instance.GetShared(cb)).IsSuccess);
            }

            // A failed request with a retry left is sent again, and its callback then gets the answer.
            var retried = Call(cb =>
            {
                var req = HttpHelper.Instance.CreateWebRequest(Backend.Instance.BaseUrl + "/shared", cb);
                req.RetryCount = 1;
                HttpHelper.Instance.StartRequest(req);
            });
            // Both runs are answered 401, so RunCount is 2 and the callback sees the second
            // answer.
            Assert.Equal((2, 401L), (retried.RunCount, retried.Request.responseCode));

            server.Store.Ban(User.Me.Id);
            // Once the user is banned, saving fails and OnBanned is raised exactly once.
            Assert.False(Call(cb => Backend.Instance.SaveUserData(new JObject(), cb)).IsSuccess);
            Assert.Equal(1, banned);
        }
        finally
        {
            Backend.OnUnauthorized -= onUnauthorized;
            Backend.OnBanned -= onBanned;
        }
    }

    [Fact]
    public void SignInButtonSignsInLogsInAgainAndSignsOut()
    {
        var button = new GameObject("SocialLogin").AddComponent<SocialLogin>();
        button.Text = new GameObject("Label").AddComponent<TMPro.TextMeshProUGUI>();
        StandIn.Frame();
        // Before any sign-in the button offers to sign in.
        Assert.Equal("Google login", button.Text.text);

        var oldToken = User.Me.Token;
        button.OnClick();
        Assert.True(StandIn.RunUntil(() => User.Me.Token != oldToken, 20f));
        // Signing in links the social account's id to the user on the server and gets a new token.
        Assert.Equal(Social.Active.localUser.id, server.Store.GetUser(User.Me.Id).GoogleId);
        StandIn.Frame();
        Assert.Equal("Google logout", button.Text.text);

        button.OnClick();
        StandIn.Frame();
        Assert.False(Social.Active.localUser.authenticated);
        // A second click signs out and the label goes back.
        Assert.Equal("Google login", button.Text.text);
    }
}
