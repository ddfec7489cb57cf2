// Stand-in for the Unity engine (UnityEngine): application, time, screen, log, resources and scene management.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        public static bool isPlaying => true;
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the player window currently has
        /// input focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// A fixed string here, whatever runtime is in use, whereas Unity returns the version of
        /// the engine actually running the player.
        /// </summary>
        public static string unityVersion => "6000.0.0f1";
        const string productName = "SelronorDemo";
        const string companyName = "Selronor";

        static string Folder(string variable, string fallback)
        {
            var path = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(path)) path = fallback;
            Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>Per-user folder as Unity's on Linux (~/.config/unity3d/company/product); SELRONOR_PERSISTENT_DATA overrides it.</summary>
        public static string persistentDataPath
        {
            get
            {
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Folder("SELRONOR_PERSISTENT_DATA", Path.Combine(config, "unity3d", companyName, productName));
            }
        }
        /// <summary>Per-user cache folder as Unity's on Linux (/tmp/company/product); SELRONOR_TEMPORARY_CACHE overrides it.</summary>
        public static string temporaryCachePath => Folder("SELRONOR_TEMPORARY_CACHE", Path.Combine(Path.GetTempPath(), companyName, productName));
        /// <summary>001_SelronorDemo/StreamingAssets in the player's build output.</summary>
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "001_SelronorDemo", "StreamingAssets");

        internal static string[] buildScenes = new string[0];
        public static bool CanStreamedLevelBeLoaded(string levelName) => buildScenes.Contains(levelName);

        /// <summary>The player ends after the current frame with this exit code.</summary>
        public static void Quit(int exitCode = 0)
        {
            if (Engine.quitRequested) return;
            Engine.quitRequested = true; Engine.exitCode = exitCode;
        }
        /// <summary>No browser is opened: the request is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double frameStart, levelStart, scaledTime, unscaled;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => Engine.frameCount;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)scaledTime;
        public static float unscaledTime => (float)unscaled;
        public static double unscaledTimeAsDouble => unscaled;
        public static float timeSinceLevelLoad => (float)(scaledTime - levelStart);
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            double delta = Engine.frameCount <= 1 ? 0.02 : Math.Min(now - frameStart, maximumDeltaTime);
            frameStart = now;
            unscaledDeltaTime = (float)delta; deltaTime = (float)(delta * timeScale);
            unscaled += delta; scaledTime += delta * timeScale;
        }
        internal static void LevelLoaded() => levelStart = scaledTime;
    }

    public static class Screen
    {
        /// <summary>
        /// These stay 1920 by 1080 unless the player code sets them, whereas in Unity they follow
        /// the real window or display resolution.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        internal static Color colour = Color.black;
        internal static void BeginFrame() => colour = Color.black;
        internal static void Present(Color c, Rect area) { if (area.width >= width && area.height >= height || colour == Color.black) colour = c; }
    }

    /// <summary>Log lines go to standard output, one per message, warnings and errors marked with their type.</summary>
    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(LogType type, string message, string stack)
        {
            string line = type == LogType.Log ? message : type + ": " + message;
            lock (gate) { Console.Out.WriteLine(line); Console.Out.Flush(); }
            Application.RaiseLog(message, stack, type);
        }
        static string Text(object message) => message == null ? "Null" : message.ToString();
        public static void Log(object message) => Write(LogType.Log, Text(message), Environment.StackTrace);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), Environment.StackTrace);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);
        public static void LogError(object message, Object context) => LogError(message);
        /// <summary>The exception's first line goes to standard output; its stack trace goes to standard error and to the log callbacks.</summary>
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            string message = exception.GetType().Name + ": " + exception.Message;
            lock (gate) { Console.Out.WriteLine("Exception: " + message); Console.Out.Flush(); Console.Error.WriteLine(exception); }
            Application.RaiseLog(message, exception.StackTrace ?? "", LogType.Exception);
        }
        public static void Assert(bool condition, object message = null) { if (!condition) Write(LogType.Assert, "Assertion failed" + (message != null ? ": " + message : ""), Environment.StackTrace); }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public byte[] bytes => (byte[])data.Clone();
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public override string ToString() => text;
    }

    /// <summary>Reads 001_SelronorDemo/Resources (found by walking up from the player, or SELRONOR_RESOURCES).</summary>
    public static class Resources
    {
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        /// <summary>
        /// Only files with these extensions are looked up as textures, and an image that LoadImage
        /// cannot read is filled white. Unity loads any imported texture by its path, whatever its
        /// source format.
        /// </summary>
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        static string root;
        internal static string Root
        {
            get
            {
                if (root != null) return root;
                var configured = Environment.GetEnvironmentVariable("SELRONOR_RESOURCES");
                if (!string.IsNullOrEmpty(configured)) return root = configured;
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, "001_SelronorDemo", "Resources");
                    if (Directory.Exists(candidate)) return root = candidate;
                }
                return root = Path.Combine(AppContext.BaseDirectory, "001_SelronorDemo", "Resources");
            }
            set => root = value;
        }

        static string FindFile(string path, string[] extensions)
        {
            foreach (var e in extensions) { var f = Path.Combine(Root, path + e); if (File.Exists(f)) return f; }
            return null;
        }

        static Object LoadFile(string path, Type type)
        {
            string key = type.Name + ":" + path;
            if (loaded.TryGetValue(key, out var cached) && !cached.destroyed) return cached;
            Object result = null;
            // A Font is never loaded here, so Resources.Load of a font gives null, unlike Unity,
            // which returns the font asset stored under Resources.
            if (type == typeof(Shader)) result = Shader.Find(path);
            else if (type == typeof(Font)) result = null;
            else if (type.IsAssignableFrom(typeof(Texture2D)) && FindFile(path, imageExtensions) is string image)
            {
                var texture = new Texture2D(2, 2) { name = Path.GetFileName(path) };
                if (!texture.LoadImage(File.ReadAllBytes(image))) { Debug.LogWarning("Resources: " + image + " is not a PNG this stand-in reads; a blank placeholder is used."); texture.Fill(Color.white); }
                result = texture;
            }
            else if (type.IsAssignableFrom(typeof(TextAsset)) && FindFile(path, textExtensions) is string text)
                result = new TextAsset(File.ReadAllBytes(text)) { name = Path.GetFileName(path) };
            if (result != null) loaded[key] = result;
            return result;
        }

        public static T Load<T>(string path) where T : Object => LoadFile(path, typeof(T)) as T;
        public static Object Load(string path) => LoadFile(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => LoadFile(path, systemTypeInstance);
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            // The load runs at once, so the request is already done, with completed raised, when
            // it is returned. In Unity, isDone starts false and the asset arrives on a later
            // frame.
            var request = new ResourceRequest { loaded = LoadFile(path, typeof(T)) };
            request.Complete();
            return request;
        }
        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var key in loaded.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToArray()) loaded.Remove(key);
        }
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only Font gives an object here, built from the file name, and any other type gives
            // null, whereas Unity returns its built-in meshes and other assets.
            if (!builtin.TryGetValue(path, out var o) || o.destroyed)
                builtin[path] = o = typeof(T) == typeof(Font) ? new Font(Path.GetFileNameWithoutExtension(path)) : (Object)null;
            return o as T;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string m_Name;
        internal Scene(string name) { m_Name = name; }
        public string name => m_Name;
        /// <summary>
        /// Scenes compare by name here, so two loads of one scene are equal, whereas Unity compares
        /// each loaded scene's own handle.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) => a.m_Name == b.m_Name;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        internal static Scene active;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
        internal static void RaiseActiveSceneChanged(Scene previous, Scene next) => activeSceneChanged?.Invoke(previous, next);
        public static Scene GetActiveScene() => active;
        /// <summary>The switch happens at the end of the current frame, as Unity's.</summary>
        public static void LoadScene(string sceneName)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
                return;
            }
            Engine.pendingScene = sceneName;
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Returns the managed heap size from the garbage collector, whereas Unity reports the
        /// native memory the engine has allocated.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}
