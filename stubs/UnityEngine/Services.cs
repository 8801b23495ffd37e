// Stand-in for the Unity engine: services (Debug, Application, PlayerPrefs, Resources, SystemInfo, Input, Screen, QualitySettings, Social).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.Impl;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void Log(object message, Object context) { Write(LogType.Log, message, null); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message, null); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? ""); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string condition = message == null ? "Null" : message.ToString();
            if (stackTrace == null)
            {
                stackTrace = type == LogType.Error || type == LogType.Assert ? new System.Diagnostics.StackTrace(2, false).ToString() : "";
            }
            string prefix = type == LogType.Warning ? "Warning: " : type == LogType.Log ? "" : "Error: ";
            Console.Out.WriteLine(prefix + condition);
            if (type == LogType.Exception)
            {
                Console.Error.WriteLine(stackTrace);
            }
            Application.StandInRaiseLog(condition, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        [EditorBrowsable(EditorBrowsableState.Never)] public static string StandInVersion = "1.0.0";
        [EditorBrowsable(EditorBrowsableState.Never)] public static readonly List<string> OpenedURLs = new List<string>();
        [EditorBrowsable(EditorBrowsableState.Never)] public static bool QuitRequested;

        public static string version => StandInVersion;
        /// <summary>
        /// Fixed values whatever the host machine is, while Unity reports the platform the player
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath => AppContext.BaseDirectory;

        /// <summary>
        /// Points to a folder under the system temp directory, created on each read, not to Unity's
        /// per-application data folder.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "standin-persistent");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// The address is only recorded and logged. No browser or handler is opened, as Unity would
        /// do.
        /// </summary>
        public static void OpenURL(string url)
        {
            lock (OpenedURLs)
            {
                OpenedURLs.Add(url);
            }
            Debug.Log("OpenURL: " + url);
        }

        /// <summary>
        /// Only sets QuitRequested and logs. The process keeps running, while a Unity player would
        /// close.
        /// </summary>
        public static void Quit()
        {
            QuitRequested = true;
            Debug.Log("Application.Quit");
        }

        // As on platforms without advertising ids: false, and the callback is never invoked.
        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback delegateMethod)
        {
            return false;
        }

        internal static void StandInRaiseLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
                logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Log handler failed: " + e);
            }
        }

        internal static void StandInReset()
        {
            lock (OpenedURLs)
            {
                OpenedURLs.Clear();
            }
            QuitRequested = false;
            runInBackground = false;
            targetFrameRate = -1;
            Screen.StandInReset();
            QualitySettings.StandInReset();
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private static string file;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string StandInFile
        {
            get { return file; }
            set
            {
                file = value;
                if (file != null && File.Exists(file))
                {
                    values.Clear();
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
                    {
                        foreach (JsonProperty p in doc.RootElement.GetProperty("ints").EnumerateObject()) values[p.Name] = p.Value.GetInt32();
                        foreach (JsonProperty p in doc.RootElement.GetProperty("floats").EnumerateObject()) values[p.Name] = p.Value.GetSingle();
                        foreach (JsonProperty p in doc.RootElement.GetProperty("strings").EnumerateObject()) values[p.Name] = p.Value.GetString();
                    }
                }
            }
        }

        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
        public static void SetInt(string key, int value) { values[key] = value; }
        public static void SetFloat(string key, float value) { values[key] = value; }
        public static void SetString(string key, string value) { values[key] = value; }
        public static bool HasKey(string key) { return values.ContainsKey(key); }
        public static void DeleteKey(string key) { values.Remove(key); }
        public static void DeleteAll() { values.Clear(); }

        private static T Get<T>(string key, T defaultValue)
        {
            object v;
            return values.TryGetValue(key, out v) && v is T t ? t : defaultValue;
        }

        public static void Save()
        {
            // Without StandInFile, nothing is written and the values live only in memory, whereas
            // Unity always persists them to its platform store.
            if (file == null)
            {
                return;
            }
            var ints = new Dictionary<string, int>();
            var floats = new Dictionary<string, float>();
            var strings = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> kv in values)
            {
                if (kv.Value is int i) ints[kv.Key] = i;
                else if (kv.Value is float f) floats[kv.Key] = f;
                else strings[kv.Key] = (string)kv.Value;
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, JsonSerializer.Serialize(new { ints, floats, strings }));
        }

        internal static void StandInReset()
        {
            values.Clear();
            file = null;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;

        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        [EditorBrowsable(EditorBrowsableState.Never)] public TextAsset(byte[] bytes) { data = bytes ?? new byte[0]; }

        public byte[] bytes => data;
        public string text => new StreamReader(new MemoryStream(data), Encoding.UTF8, true).ReadToEnd();
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] fileExtensions = { ".json", ".txt", ".bytes" };

        internal static void StandInRegister(string path, Object obj) { registry[path] = obj; }
        internal static void StandInReset() { registry.Clear(); }

        public static Object Load(string path)
        {
            Object o;
            if (registry.TryGetValue(path, out o) && o != null)
            {
                return o;
            }
            // Files under the Resources folder next to the program are tried with each extension
            // in turn. The first one that exists becomes a TextAsset and is cached in the
            // registry, so other asset types come only from StandInRegister.
            foreach (string ext in fileExtensions)
            {
                string f = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
                if (File.Exists(f))
                {
                    var asset = new TextAsset(File.ReadAllBytes(f));
                    asset.name = Path.GetFileName(path);
                    registry[path] = asset;
                    return asset;
                }
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object
        {
            Object o = Load(path);
            if (o is T t)
            {
                return t;
            }
            if (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)))
            {
                return go.GetComponent(typeof(T)) as T;
            }
            return null;
        }

        /// <summary>
        /// An empty body: the asset stays in the registry and keeps its data, while Unity frees it
        /// from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        public static Object GetBuiltinResource(Type type, string path)
        {
            Object o;
            // A missing or mismatched path gets a fresh instance of the type, named after the path
            // and cached. Unity instead returns null for a built-in resource it does not have.
            if (!registry.TryGetValue(path, out o) || o == null || !type.IsInstanceOfType(o))
            {
                o = (Object)Activator.CreateInstance(type);
                o.name = Path.GetFileNameWithoutExtension(path);
                registry[path] = o;
            }
            return o;
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static Touch[] touchList = new Touch[0];

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return released.Contains(key); }
        public static float GetAxis(string axisName) { float v; return axes.TryGetValue(axisName, out v) ? v : 0f; }
        /// <summary>
        /// Only -1, 0 or 1 come back here. Unity's raw value is unsmoothed but can be fractional,
        /// for instance from a joystick.
        /// </summary>
        public static float GetAxisRaw(string axisName) { return Math.Sign(GetAxis(axisName)); }
        public static bool anyKey => held.Count > 0;
        public static Vector3 mousePosition { get; private set; }
        public static int touchCount => touchList.Length;
        public static Touch[] touches => (Touch[])touchList.Clone();
        public static Touch GetTouch(int index) { return touchList[index]; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void StandInSetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key))
            {
                pressed.Add(key);
            }
            else if (!down && held.Remove(key))
            {
                released.Add(key);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)] public static void StandInSetAxis(string axisName, float value) { axes[axisName] = value; }
        [EditorBrowsable(EditorBrowsableState.Never)] public static void StandInSetTouches(params Touch[] touches) { touchList = touches ?? new Touch[0]; }
        [EditorBrowsable(EditorBrowsableState.Never)] public static void StandInSetMousePosition(Vector3 position) { mousePosition = position; }

        internal static void StandInEndFrame()
        {
            pressed.Clear();
            released.Clear();
        }

        internal static void StandInReset()
        {
            held.Clear();
            StandInEndFrame();
            axes.Clear();
            touchList = new Touch[0];
            mousePosition = default(Vector3);
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static float dpi => 96f;
        private static int refreshRate = 60;

        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = refreshRate };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 }
        };

        public static void SetResolution(int width, int height, bool fullscreen) { SetResolution(width, height, fullscreen, 0); }

        /// <summary>
        /// The new size applies at once here, while Unity applies a resolution change when the
        /// current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
            refreshRate = preferredRefreshRate > 0 ? preferredRefreshRate : 60;
        }

        internal static void StandInReset() { SetResolution(1920, 1080, true, 60); }
    }

    public sealed class QualitySettings : Object
    {
        private static int level = 3;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int masterTextureLimit { get; set; }
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150f;
        public static int GetQualityLevel() { return level; }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { level = Math.Clamp(index, 0, names.Length - 1); }

        private QualitySettings() { }

        internal static void StandInReset()
        {
            level = 3;
            masterTextureLimit = 0;
            antiAliasing = 0;
            vSyncCount = 1;
            shadowDistance = 150f;
        }
    }

    public static class Social
    {
        public static ISocialPlatform Active { get; set; } = new Local();
        public static ILocalUser localUser => Active.localUser;

        internal static void StandInReset() { Active = new Local(); }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface IUserProfile
    {
        string userName { get; }
        string id { get; }
        Texture2D image { get; }
    }

    public interface ILocalUser : IUserProfile
    {
        bool authenticated { get; }
        bool underage { get; }
        void Authenticate(Action<bool> callback);
        void Authenticate(Action<bool, string> callback);
    }

    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
        void Authenticate(ILocalUser user, Action<bool> callback);
        void Authenticate(ILocalUser user, Action<bool, string> callback);
    }

    // The sign-in stand-in: its local user signs in when asked; SignOut (as the sign-in services have) signs out.
    public class Local : ISocialPlatform
    {
        private readonly LocalUser user = new LocalUser();
        public ILocalUser localUser => user;
        public void Authenticate(ILocalUser user, Action<bool> callback) { user.Authenticate(callback); }
        public void Authenticate(ILocalUser user, Action<bool, string> callback) { user.Authenticate(callback); }
        public void SignOut() { user.SetAuthenticated(false); }
    }
}

namespace UnityEngine.SocialPlatforms.Impl
{
    public class LocalUser : ILocalUser
    {
        public string userName { get; private set; } = "Player";
        public string id { get; private set; } = "0";
        public Texture2D image => null;
        public bool authenticated { get; private set; }
        public bool underage { get; private set; }

        public void Authenticate(Action<bool> callback) { Authenticate((ok, error) => callback?.Invoke(ok)); }

        public void Authenticate(Action<bool, string> callback)
        {
            string device = SystemInfo.deviceUniqueIdentifier;
            id = "G" + (Convert.ToUInt64(device.Substring(0, 15), 16) % 1000000000000000000UL);
            userName = "Player";
            authenticated = true;
            callback?.Invoke(true, null);
        }

        public void SetAuthenticated(bool value) { authenticated = value; }
        public void SetUnderage(bool value) { underage = value; }
        public void SetUserName(string name) { userName = name; }
        public void SetUserID(string id) { this.id = id; }
    }
}
