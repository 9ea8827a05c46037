// Stand-in for the engine's scenes, Resources and navigation mesh: the Scene type (nothing loads
// scenes); there is no navigation mesh, so navigation queries find nothing unless a test turns
// on StandInFloor (every point is floor, a path is a straight line).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int handle) { this.name = name; this.handle = handle; }
        public string name { get; private set; }
        public int handle { get; private set; }
        public bool IsValid() { return handle != 0; }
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
