// Stand-in for the Unity engine: scenes, loaded by running the builder that the host registered for a name.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal int handle;

        public string name { get; internal set; }
        public int buildIndex { get; internal set; }

        public bool isLoaded
        {
            // Same test as IsValid, so any scene with a handle counts as loaded, while in Unity a
            // scene still loading is valid but not yet loaded.
            get { return handle != 0; }
        }

        public bool IsValid()
        {
            return handle != 0;
        }

        public GameObject[] GetRootGameObjects()
        {
            var h = handle;
            return StandIn.AllObjects().Where(go => go.transform.parent == null && go.sceneHandle == h && !go.persistent).ToArray();
        }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene()
        {
            return StandIn.ActiveScene;
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            StandIn.QueueSceneLoad(sceneName, mode, null);
        }

        public static void LoadScene(int buildIndex)
        {
            LoadScene(StandIn.SceneNameAt(buildIndex));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            StandIn.QueueSceneLoad(sceneName, mode, op);
            return op;
        }

        internal static void RaiseLoaded(Scene old, Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                sceneUnloaded?.Invoke(old);
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }

        internal static void StandInReset()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
