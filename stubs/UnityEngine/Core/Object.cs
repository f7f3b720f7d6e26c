// Stand-in for UnityEngine.Object (plain, written from the plugin's calls; not Unity's code).
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }

    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal static int NewId() => ++nextId;
        internal bool destroyed, destroyQueued;
        string objectName = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return a.id == b.id;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) { if (obj) Host.QueueDestroy(obj); }
        /// <summary>
        /// The delay is ignored here, so the object goes at the end of the current frame like a
        /// plain Destroy. Unity waits the given number of seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj) { if (obj) Host.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target) => Host.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null, false);
            Transform t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloner.Clone(original, parent, instantiateInWorldSpace);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Application
    {
        public static event Action quitting;
        public static bool isPlaying => true;
        internal static void Quit() => quitting?.Invoke();
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// This follows the summed frame lengths given to RunFrame, not the clock. In Unity it is
        /// real time elapsed since startup.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTime += seconds;
            deltaTime = seconds * timeScale; time += deltaTime;
            // fixedDeltaTime is overwritten with each frame's scaled delta, so a value set earlier
            // does not last. In Unity it is a setting that frames leave unchanged (0.02 by
            // default).
            fixedDeltaTime = deltaTime; fixedTime = time;
        }
    }
}
