// Stand-in for the engine's Debug, Application, Screen, Cursor and the data folder (StandIn.DataRoot).
using System;
using System.IO;

namespace UnityEngine
{
    // Where this process keeps its files: $BRARIDEX_DATA, else ./data (made on first use).
    public static class StandIn
    {
        static string _root;
        public static string DataRoot
        {
            get
            {
                if (_root == null)
                {
                    string env = Environment.GetEnvironmentVariable("BRARIDEX_DATA");
                    _root = Path.GetFullPath(string.IsNullOrEmpty(env) ? Path.Combine(Environment.CurrentDirectory, "data") : env);
                }
                Directory.CreateDirectory(_root);
                return _root;
            }
            set { _root = value; }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void Log(object message, Object context) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine(exception); }
        public static void LogException(Exception exception, Object context) { Console.WriteLine(exception); }
    }

    public static class Application
    {
        public static string persistentDataPath { get { return StandIn.DataRoot; } }
        /// <summary>
        /// Always true here; Unity gives false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Only stored; Unity applies these to the system cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string here; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback { get { return true; } }
    }
}
