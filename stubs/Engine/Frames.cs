// Stand-in for the engine's player loop and Time: Frames.Step runs one frame (Start once, Update,
// LateUpdate, coroutine steps, due Invoke/Destroy timers) and then advances Time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Frames
    {
        sealed class Timer
        {
            public float At;
            public Action Run;
            public Object Owner;
            public string Name;
        }

        static readonly List<Timer> Timers = new List<Timer>();

        // Runs one frame of deltaTime seconds (scaled by Time.timeScale for the scaled clock).
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;

            foreach (MonoBehaviour mb in Behaviours())
                if (!mb._started && Running(mb)) { mb._started = true; mb.Call("Start"); }
            foreach (MonoBehaviour mb in Behaviours())
                if (mb._started && Running(mb)) mb.Call("Update");
            foreach (MonoBehaviour mb in Behaviours())
                if (mb._started && Running(mb)) mb.Call("LateUpdate");
            AudioListener.Mix(deltaTime);
            // Coroutines step after LateUpdate here; in Unity a coroutine waiting on yield return
            // null resumes after Update and before LateUpdate.
            foreach (MonoBehaviour mb in Behaviours())
                foreach (Coroutine co in mb._coroutines.ToArray())
                    if (!mb._dead && mb._go != null && mb._go.activeInHierarchy) co.Step();
            // This frame's key and button presses end with the frame.
            UnityEngine.InputSystem.InputSystem.Update();

            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            // Advances by the step's length, not by wall-clock time as in Unity.
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;

            foreach (Timer t in Timers.ToArray())
            {
                if (t.At > Time.time || !Timers.Contains(t)) continue;
                Timers.Remove(t);
                try { t.Run(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public static void Run(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Step(deltaTime);
        }

        static bool Running(MonoBehaviour mb) { return !mb._dead && mb._enabled && mb._go != null && mb._go.activeInHierarchy; }

        // A snapshot of the behaviours on live GameObjects, in creation order.
        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.Live.ToArray())
                foreach (Component c in go._components.ToArray())
                    if (c is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        internal static void Later(float at, Action run, Object owner = null, string name = null)
        {
            Timers.Add(new Timer { At = at, Run = run, Owner = owner, Name = name });
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }
}
