// Stand-in for the Unity engine: the host side (not engine API). It keeps the scene, sends the engine's messages,
// runs frames with their fixed steps, coroutines, invokes and destroys, loads scenes and copies objects.
// Tests and stubs/Player use it; game code never does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandIn
    {
        class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public float at;
            public float repeat;
        }

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        static readonly List<string> sceneOrder = new List<string>();
        static readonly Dictionary<Tuple<Type, string>, MethodInfo> methods = new Dictionary<Tuple<Type, string>, MethodInfo>();
        static Tuple<string, LoadSceneMode, AsyncOperation> pendingLoad;
        static float fixedAccumulator;
        static int sceneHandles = 1;

        // Exceptions thrown by the game's messages, logged as the engine does; tests may read them.
        public static readonly List<Exception> Errors = new List<Exception>();

        // When set, each frame waits for its real duration (the start program); tests run frames at once.
        public static bool RealTime;

        internal static Scene ActiveScene = new Scene { name = "Start", handle = 1 };

        internal static int ActiveSceneHandle
        {
            get { return ActiveScene.handle; }
        }

        public static void Reset(string sceneName = "Start")
        {
            foreach (var go in objects.Where(o => o.transform.parent == null).ToArray())
            {
                DestroyNow(go);
            }
            objects.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            sceneBuilders.Clear();
            sceneOrder.Clear();
            pendingLoad = null;
            Errors.Clear();
            fixedAccumulator = 0f;
            Time.time = Time.unscaledTime = Time.fixedTime = Time.deltaTime = Time.levelLoadTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            ActiveScene = new Scene { name = sceneName, handle = ++sceneHandles };
            PlayerPrefs.StandInReset();
            Resources.StandInReset();
            Input.StandInReset();
            Application.StandInReset();
            Social.StandInReset();
            Physics.StandInReset();
            SceneManager.StandInReset();
        }

        public static void RegisterScene(string name, Action builder)
        {
            sceneBuilders[name] = builder;
            if (!sceneOrder.Contains(name))
            {
                sceneOrder.Add(name);
            }
        }

        public static void RegisterResource(string path, Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null)
            {
                go.isAsset = true;
                objects.Remove(go);
            }
            Resources.StandInRegister(path, obj);
        }

        // A prefab: an object kept out of the scene that Instantiate copies; add its children with SetParent first,
        // then their components, so that nothing in it wakes.
        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.isAsset = true;
            objects.Remove(go);
            return go;
        }

        public static void SetKey(KeyCode key, bool down)
        {
            Input.StandInSetKey(key, down);
        }

        internal static string SceneNameAt(int index)
        {
            return index >= 0 && index < sceneOrder.Count ? sceneOrder[index] : index.ToString();
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (var t = 0f; t < seconds - 1e-5f; t += dt)
            {
                Frame(dt);
            }
        }

        // Waits at most maxSeconds of game time, and longer while a web request is still out (up to 30 s of real time).
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 10f, float dt = 1f / 60f)
        {
            var began = DateTime.UtcNow;
            for (var t = 0f; t < maxSeconds || (Networking.UnityWebRequest.InFlight > 0 && DateTime.UtcNow - began < TimeSpan.FromSeconds(30)); t += dt)
            {
                if (condition())
                {
                    return true;
                }
                Frame(dt);
                System.Threading.Thread.Sleep(1);
            }
            return condition();
        }

        public static void Frame(float dt = 1f / 60f)
        {
            var began = DateTime.UtcNow;
            if (pendingLoad != null)
            {
                LoadPendingScene();
            }
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            // Scaled time here is dt times Time.timeScale with no upper bound, so a 1 s frame at
            // timeScale 1 moves Time.time and Time.deltaTime by a full second; Unity differs,
            // since its Time.deltaTime never exceeds Time.maximumDeltaTime.
            var scaled = dt * Time.timeScale;
            Time.time += scaled;
            Time.frameCount++;
            var routines = coroutines.ToArray();
            foreach (var b in Behaviours(false))
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (SendMessage(b, "Start") is IEnumerator routine)
                    {
                        b.StartCoroutine(routine);
                    }
                }
            }
            fixedAccumulator += scaled;
            // No cap is placed on the number of fixed steps in one frame: every whole fixed step
            // that fits in the scaled time runs, so dt 1 s with a 0.02 s fixed step gives 50
            // FixedUpdate calls. Unity instead limits the time one frame can feed to fixed steps
            // by Time.maximumDeltaTime.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.StandInFixedStep();
            }
            Time.deltaTime = scaled;
            Broadcast("Update");
            foreach (var c in routines)
            {
                if (!c.finished && !(c.waiting is WaitForEndOfFrame))
                {
                    c.Step(false);
                }
            }
            foreach (var entry in invokes.ToArray())
            {
                if (entry.at > Time.time || !invokes.Contains(entry))
                {
                    continue;
                }
                if (entry.repeat < 0f)
                {
                    invokes.Remove(entry);
                }
                else
                {
                    entry.at += Mathf.Max(entry.repeat, 1e-4f);
                }
                if (entry.owner != null && entry.owner.gameObject.activeInHierarchy)
                {
                    SendMessage(entry.owner, entry.method);
                }
            }
            Broadcast("LateUpdate");
            foreach (var c in coroutines.ToArray())
            {
                if (!c.finished && c.waiting is WaitForEndOfFrame)
                {
                    c.Step(true);
                }
            }
            // OnGUI is sent once per frame here, with no GUI event behind it. Unity calls OnGUI
            // once for each GUI event, so at least for layout and repaint, and thus several times
            // in a frame.
            Broadcast("OnGUI");
            Input.StandInEndFrame();
            foreach (var pair in destroyQueue.ToArray())
            {
                if (pair.Value <= Time.time)
                {
                    destroyQueue.Remove(pair);
                    DestroyNow(pair.Key);
                }
            }
            coroutines.RemoveAll(c => c.finished);
            if (RealTime)
            {
                var left = TimeSpan.FromSeconds(dt) - (DateTime.UtcNow - began);
                if (left > TimeSpan.Zero)
                {
                    System.Threading.Thread.Sleep(left);
                }
            }
        }

        static IEnumerable<MonoBehaviour> Behaviours(bool startedOnly)
        {
            foreach (var go in objects.ToArray())
            {
                if (!go.activeInHierarchy || IsAsset(go))
                {
                    continue;
                }
                foreach (var c in go.components.ToArray())
                {
                    if (c is MonoBehaviour b && !b.destroyed && (b.started || !startedOnly))
                    {
                        yield return b;
                    }
                }
            }
        }

        static void Broadcast(string message)
        {
            foreach (var b in Behaviours(true))
            {
                if (b.isActiveAndEnabled && !b.destroyed)
                {
                    SendMessage(b, message);
                }
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            var key = Tuple.Create(type, name);
            if (!methods.TryGetValue(key, out var found))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; t != null && found == null; t = t.BaseType)
                {
                    found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && !m.IsGenericMethod);
                }
                methods[key] = found;
            }
            return found;
        }

        // Sends an engine message by name to the most derived declaration, as the engine does; exceptions are logged.
        public static object SendMessage(Object target, string method, params object[] args)
        {
            var m = Find(target.GetType(), method);
            if (m == null)
            {
                return null;
            }
            var parameters = m.GetParameters();
            var callArgs = parameters.Length == 0 ? null : args != null && args.Length == parameters.Length ? args : null;
            if (parameters.Length > 0 && callArgs == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, callArgs);
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static IEnumerable<GameObject> AllObjects()
        {
            return objects.Where(o => !o.destroyed && !IsAsset(o)).ToArray();
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        static bool IsAsset(GameObject go)
        {
            return go.transform.root.gameObject.isAsset;
        }

        internal static void Wake(Component c)
        {
            if (IsAsset(c.gameObject))
            {
                return;
            }
            if (!c.awoken)
            {
                c.awoken = true;
                SendMessage(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                SendMessage(c, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (IsAsset(go))
            {
                return;
            }
            foreach (var c in go.components.ToArray())
            {
                if (active)
                {
                    if (go.activeInHierarchy)
                    {
                        Wake(c);
                    }
                }
                else if (c.awoken && c is Behaviour b && b.enabled)
                {
                    SendMessage(c, "OnDisable");
                }
                if (!active && c is MonoBehaviour mb)
                {
                    StopCoroutines(mb, null);
                }
            }
            foreach (var child in go.transform.children.ToArray())
            {
                if (child.gameObject.selfActive)
                {
                    ActivationChanged(child.gameObject, active);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            if (c.Step(false))
            {
                coroutines.Add(c);
            }
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.owner == owner && (routine == null || c.stack.Contains(routine))))
            {
                c.stopped = true;
                c.finished = true;
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            invokes.Add(new InvokeEntry { owner = owner, method = method, at = Time.time + time, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            invokes.RemoveAll(i => i.owner == owner && (method == null || i.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return invokes.Any(i => i.owner == owner && (method == null || i.method == method));
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                DestroyObject(go, go.activeInHierarchy);
                go.transform.parentTransform?.children.Remove(go.transform);
            }
            else if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c, c.gameObject.activeInHierarchy);
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        static void DestroyObject(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                DestroyComponent(c, active);
            }
            foreach (var child in go.transform.children.ToArray())
            {
                DestroyObject(child.gameObject, active && child.gameObject.selfActive);
            }
            go.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c.awoken && active && c is Behaviour b && b.enabled)
            {
                SendMessage(c, "OnDisable");
            }
            if (c.awoken)
            {
                SendMessage(c, "OnDestroy");
            }
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, null);
                CancelInvoke(mb, null);
            }
            c.destroyed = true;
        }

        internal static void QueueSceneLoad(string name, LoadSceneMode mode, AsyncOperation op)
        {
            pendingLoad = Tuple.Create(name, mode, op);
        }

        static void LoadPendingScene()
        {
            var load = pendingLoad;
            pendingLoad = null;
            var old = ActiveScene;
            if (load.Item2 == LoadSceneMode.Single)
            {
                foreach (var go in objects.Where(o => o.transform.parent == null && !o.persistent).ToArray())
                {
                    DestroyNow(go);
                }
            }
            ActiveScene = new Scene { name = load.Item1, handle = ++sceneHandles, buildIndex = sceneOrder.IndexOf(load.Item1) };
            Time.levelLoadTime = Time.time;
            if (sceneBuilders.TryGetValue(load.Item1, out var builder))
            {
                builder();
            }
            Debug.Log("Scene loaded: " + load.Item1);
            load.Item3?.Complete();
            SceneManager.RaiseLoaded(old, ActiveScene, load.Item2);
        }

        // Instantiate: copies a hierarchy, pointing references inside it at the copies. Engine components keep all
        // their values; the game's scripts keep their serialized fields (public or [SerializeField]), as the engine does.
        internal static Object Clone(Object original, Transform parent, bool setPose = false, Vector3 position = default, Quaternion rotation = default)
        {
            var rootGo = original as GameObject ?? (original as Component)?.gameObject;
            if (rootGo == null)
            {
                var copy = (Object)CloneValue(original, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), 0, true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clones = new List<GameObject>();
            var root = CloneHierarchy(rootGo, parent, map, clones);
            root.name = rootGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component src)
                {
                    CopyFields(src, (Component)pair.Value, map);
                }
            }
            foreach (var go in clones)
            {
                go.transform.parentTransform = null;
            }
            foreach (var pair in map.Where(p => p.Key is Transform).ToArray())
            {
                var src = (Transform)pair.Key;
                var dst = (Transform)pair.Value;
                if (src.parentTransform != null && map.TryGetValue(src.parentTransform, out var p))
                {
                    dst.parentTransform = (Transform)p;
                }
            }
            root.transform.parentTransform = parent;
            parent?.children.Add(root.transform);
            if (setPose)
            {
                root.transform.position = position;
                root.transform.rotation = rotation;
            }
            objects.AddRange(clones);
            if (!IsAsset(root) && root.activeInHierarchy)
            {
                foreach (var go in clones)
                {
                    if (go.activeInHierarchy)
                    {
                        foreach (var c in go.components.ToArray())
                        {
                            Wake(c);
                        }
                    }
                }
            }
            return map[original] as Object;
        }

        static GameObject CloneHierarchy(GameObject src, Transform parent, Dictionary<object, object> map, List<GameObject> clones)
        {
            var go = new GameObject(src.name, true);
            go.layer = src.layer;
            go.tag = src.tag;
            go.selfActive = src.selfActive;
            go.sceneHandle = ActiveSceneHandle;
            map[src] = go;
            clones.Add(go);
            foreach (var c in src.components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.owner = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
            {
                var childCopy = CloneHierarchy(child.gameObject, null, map, clones);
                go.transform.children.Add(childCopy.transform);
            }
            return go;
        }

        static readonly HashSet<string> engineFields = new HashSet<string> { "owner", "awoken", "started", "destroyed", "instanceId", "children", "parentTransform", "objectName" };

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return f;
                }
            }
        }

        static bool IsEngineType(Type t)
        {
            return t.Assembly == typeof(Object).Assembly;
        }

        static bool Serialized(FieldInfo f, bool engine)
        {
            if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType) || engineFields.Contains(f.Name))
            {
                return false;
            }
            if (engine)
            {
                return true;
            }
            return (f.IsPublic || f.GetCustomAttributes(true).Any(a => a.GetType().Name == "SerializeField")) && SerializableType(f.FieldType);
        }

        static bool SerializableType(Type t)
        {
            if (t.IsArray)
            {
                return SerializableType(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return SerializableType(t.GetGenericArguments()[0]);
            }
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || IsEngineType(t) || (t.IsSerializable && !t.IsGenericType && !typeof(IDictionary).IsAssignableFrom(t));
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            var engine = IsEngineType(src.GetType());
            foreach (var f in Fields(src.GetType()))
            {
                if (Serialized(f, engine))
                {
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, 0, false));
                }
            }
        }

        static object CloneValue(object value, Dictionary<object, object> map, int depth, bool force)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }
            if (map.TryGetValue(value, out var mapped))
            {
                return mapped;
            }
            if (value is Object && !force)
            {
                return value;
            }
            if (depth > 8)
            {
                return value;
            }
            var type = value.GetType();
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (var i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CloneValue(array.GetValue(i), map, depth + 1, false), i);
                }
                return copy;
            }
            if (value is IDictionary dict && type.IsGenericType)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in dict)
                {
                    copy[entry.Key] = CloneValue(entry.Value, map, depth + 1, false);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list)
                {
                    copy.Add(CloneValue(item, map, depth + 1, false));
                }
                return copy;
            }
            if (!force && !type.IsValueType && !type.IsSerializable && !IsEngineType(type))
            {
                return value;
            }
            var clone = type.IsValueType ? value : CreateBlank(type);
            if (!type.IsValueType)
            {
                map[value] = clone;
            }
            var engine = IsEngineType(type) || force;
            foreach (var f in Fields(type))
            {
                if (Serialized(f, engine))
                {
                    f.SetValue(clone, CloneValue(f.GetValue(value), map, depth + 1, false));
                }
            }
            return clone;
        }

        static object CreateBlank(Type type)
        {
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
