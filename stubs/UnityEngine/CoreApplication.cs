// Stand-in for the Unity engine: Application, Debug and its log, scenes (SceneManagement) and UnityAction.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event UnityAction onBeforeRender;

        /// <summary>The game's save folder; the Host sets it.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin-save");

        /// <summary>The game's version text; the Host sets it.</summary>
        public static string version { get; set; } = "1.0";

        /// <summary>
        /// This stub only sets a flag for the engine loop to read, where Unity's Application.Quit
        /// shuts the player down.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;

        internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        internal static void BeforeRender()
        {
            try
            {
                onBeforeRender?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message?.ToString() ?? "Null", LogType.Log, Environment.StackTrace);

        public static void LogError(object message) => Write(message?.ToString() ?? "Null", LogType.Error, Environment.StackTrace);

        public static void LogException(Exception exception) => Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");

        /// <summary>Prints to the console and hands the message to Application.logMessageReceived.</summary>
        private static void Write(string text, LogType type, string stackTrace)
        {
            Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            Application.Log(text, stackTrace, type);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        private readonly string sceneName;

        internal Scene(string name)
        {
            sceneName = name;
        }

        public bool isLoaded => sceneName != null && SceneManager.loaded.Contains(sceneName);

        public bool IsValid() => sceneName != null;
    }

    /// <summary>A plain list of loaded scene names; the game's stand-in loads and unloads them. Objects
    /// made go into the active scene; unloading a scene destroys its objects.</summary>
    public static class SceneManager
    {
        internal const string DontDestroyOnLoadName = "DontDestroyOnLoad";
        private const string FirstScene = "Untitled";
        internal static readonly List<string> loaded = new List<string> { FirstScene };
        private static string active = FirstScene;

        internal static string ActiveSceneName => active;

        public static int sceneCount => loaded.Count;

        public static Scene GetSceneByName(string name) => loaded.Contains(name) ? new Scene(name) : default;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // This stub changes the loaded scenes and the active scene at once, while Unity's
            // LoadScene finishes loading in the next frame.
            if (mode == LoadSceneMode.Single)
            {
                foreach (string name in loaded.ToArray()) Unload(name);
                loaded.Clear();
            }
            if (!loaded.Contains(sceneName)) loaded.Add(sceneName);
            if (mode == LoadSceneMode.Single) active = sceneName;
        }

        /// <summary>Unloads a scene and destroys its objects; the last loaded scene cannot be unloaded.</summary>
        public static bool UnloadScene(string sceneName)
        {
            if (!loaded.Contains(sceneName) || loaded.Count == 1) return false;
            Unload(sceneName);
            loaded.Remove(sceneName);
            if (active == sceneName) active = loaded[0];
            return true;
        }

        private static void Unload(string sceneName)
        {
            foreach (GameObject go in Engine.GameObjects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null && go.sceneName == sceneName) Engine.DestroyNow(go);
            }
        }
    }
}
