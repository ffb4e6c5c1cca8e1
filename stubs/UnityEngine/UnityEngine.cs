// Stand-in for the Unity engine (UnityEngine.dll), which can't be had outside the game: a plain model of its
// objects and scans, textures, scenes and settings, with only the members that the plugin and the other
// stand-ins call, so that they run in a console program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // The used members, with the engine's numbers.
    public enum LogType { Error = 0, Warning = 2, Log = 3 }
    public enum StackTraceLogType { None, ScriptOnly }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1 }
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static int _lastId;
        // The engine's live objects by instance id; Destroy takes them out.
        static readonly SortedDictionary<int, Object> Live = new();
        readonly int _id = ++_lastId;
        bool _destroyed;

        public Object() => Live.Add(_id, this);

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            Live.Remove(obj._id);
            if (obj is GameObject go) foreach (var c in go.Components) Destroy(c);
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Scan(type, includeInactive);

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) =>
            Scan(type, findObjectsInactive == FindObjectsInactive.Include);

        // The live instances of type in instance-id order, leaving out components of inactive GameObjects unless asked.
        static Object[] Scan(Type type, bool includeInactive) =>
            Live.Values.Where(o => type.IsInstanceOfType(o) && (includeInactive || o is not Component c || c.gameObject.activeInHierarchy)).ToArray();

        // Unity's rule: a destroyed object equals null and converts to false.
        static bool IsNull(Object? o) => o is null || o._destroyed;
        public static implicit operator bool(Object? o) => !IsNull(o);
        public static bool operator ==(Object? a, Object? b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        bool _active = true;

        public GameObject(string name) => this.name = name;

        // There is no hierarchy here, so active in it means active itself.
        public bool activeInHierarchy => _active;
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            // The engine runs the most derived Awake, public or not, as the component is added.
            for (var t = typeof(T); t != null; t = t.BaseType)
                if (t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, Type.EmptyTypes, null) is { } awake) { awake.Invoke(c, null); break; }
            return c;
        }
    }

    public sealed class Texture2D : Object
    {
        // The CPU copy of the raw bytes, kept while the texture is readable.
        byte[]? _data = Array.Empty<byte>();

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat; mipmapCount = mipCount; isDataSRGB = !linear;
        }

        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isDataSRGB { get; }
        public bool isReadable => _data != null;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }

        public void LoadRawTextureData(byte[] data) => _data = (byte[])data.Clone();
        public byte[] GetRawTextureData() => _data ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");

        // Uploading to the GPU has nothing to do here; makeNoLongerReadable drops the CPU copy.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _data = null;
        }
    }

    public static class Application
    {
        static readonly Dictionary<LogType, StackTraceLogType> StackTraceTypes = new();

        public static StackTraceLogType GetStackTraceLogType(LogType logType) =>
            StackTraceTypes.GetValueOrDefault(logType, StackTraceLogType.ScriptOnly);
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => StackTraceTypes[logType] = stackTraceType;
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode>? sceneLoaded;

        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
