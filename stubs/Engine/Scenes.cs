// Stand-in for the engine's scenes, Resources and navigation mesh: the Scene type (nothing loads
// scenes); the navigation mesh is the flat top of one floor's box (StandInFloor, which the host's
// scene sets), there while that floor is active: a point is snapped onto it, a path between two
// points on it is the straight line.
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

        // The floor the navigation mesh lies on (the top of its bounds), set by the scene that
        // carries it; there is none while it is unset or inactive.
        public static Collider StandInFloor;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            if (StandInFloor == null || !StandInFloor.gameObject.activeInHierarchy) return false;
            Bounds floor = StandInFloor.bounds;
            Vector3 on = new Vector3(Mathf.Clamp(sourcePosition.x, floor.min.x, floor.max.x), floor.max.y, Mathf.Clamp(sourcePosition.z, floor.min.z, floor.max.z));
            if (Vector3.Distance(sourcePosition, on) > maxDistance) return false;
            hit = new NavMeshHit { position = on, distance = Vector3.Distance(sourcePosition, on), hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(sourcePosition, out NavMeshHit from, 0.5f, areaMask) || !SamplePosition(targetPosition, out NavMeshHit to, 0.5f, areaMask)) return false;
            path.corners = new[] { from.position, to.position };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
