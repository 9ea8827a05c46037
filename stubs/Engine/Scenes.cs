// Stand-in for the engine's scenes, Resources and navigation mesh: SceneManager.LoadScene destroys
// every live GameObject not kept with DontDestroyOnLoad and raises the scene events; there is no
// navigation mesh, so navigation queries find nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name, int handle) { this.name = name; this.handle = handle; }
        public string name { get; private set; }
        public int handle { get; private set; }
        public bool isLoaded { get { return handle != 0; } }
        public bool IsValid() { return handle != 0; }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene("SampleScene", 1);
        static int _handles = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return _active; }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene old = _active, next = new Scene(sceneName, ++_handles);
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in GameObject.Live.ToArray())
                    if (go && go.transform.parent == null && !go._dontDestroy) Object.Destroy(go);
                sceneUnloaded?.Invoke(old);
                _active = next;
            }
            sceneLoaded?.Invoke(next, mode);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, next);
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        // Live GameObjects and their components (active or not), and other live objects (textures, assets ...).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.Search(typeof(T), true)) list.Add((T)o);
            foreach (Object o in Object.Assets()) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Stand-in for tests: while set, the level is one flat walkable floor (a point is on it,
        // a path is the straight line); otherwise there is no navmesh.
        public static bool StandInFloor;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            if (StandInFloor) hit = new NavMeshHit { position = sourcePosition, hit = true };
            return StandInFloor;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!StandInFloor) return false;
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
