// Stand-in for the Unity engine's player loop, the part of the engine the host drives (plain; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly HashSet<UI.Graphic> dirty = new HashSet<UI.Graphic>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        // While true, new GameObjects are assets of the stand-in game: no scene, no messages.
        public static bool BuildingAssets { get; set; }

        // One frame of the given length: Time advances; Start, FixedUpdate, Update, LateUpdate run on active enabled
        // behaviours of loaded scenes, ordered by DefaultExecutionOrder; dirty graphics rebuild; destroyed objects go.
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var behaviours = new List<Behaviour>();
            foreach (GameObject root in Roots())
                if (root.scene.isLoaded) foreach (Behaviour b in root.GetComponentsInChildren<Behaviour>()) behaviours.Add(b);
            behaviours = behaviours.OrderBy(Order).ThenBy(b => b.id).ToList();
            foreach (Behaviour b in behaviours)
                if (b.enableCalled && !b.destroyed && !b.started) { b.started = true; Send(b, "Start"); }
            // FixedUpdate runs exactly once per frame here, whatever deltaTime is, whereas Unity
            // runs it zero or more times per frame to keep pace with Time.fixedDeltaTime.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (Behaviour b in behaviours)
                    if (b.enableCalled && !b.destroyed) Send(b, message);
            var rebuild = dirty.ToList();
            dirty.Clear();
            foreach (UI.Graphic g in rebuild) if (g && g.isActiveAndEnabled) g.Rebuild();
            FlushDestroyed();
        }

        // Destroys every object of the scenes (the stand-in game's assets stay) and any pending work.
        public static void Reset()
        {
            foreach (GameObject root in Roots()) if (root.scene.IsValid()) DestroyNow(root);
            FlushDestroyed();
            dirty.Clear();
        }

        internal static void MarkDirty(UI.Graphic graphic) => dirty.Add(graphic);
        internal static void Register(GameObject go) => objects.Add(go);
        internal static List<GameObject> Roots() => objects.Where(o => !o.destroyed && o.m_Transform != null && o.m_Transform.parent == null).ToList();

        static int Order(Behaviour b)
        {
            Type type = b.GetType();
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = (type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return order;
        }

        static void Send(Behaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(Behaviour) && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + type.Name + "." + message + ": " + e.InnerException); }
        }

        // Brings the messages of a hierarchy up to date with its scene, active flags and enabled flags.
        internal static void Sync(GameObject go)
        {
            if (go.destroyed) return;
            bool live = go.scene.isLoaded, active = live && go.activeInHierarchy;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is Behaviour b) || b.destroyed) continue;
                if (active && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
                if (b.destroyed || go.destroyed) return;
                bool on = active && b.m_Enabled;
                if (on && !b.enableCalled) { b.enableCalled = true; Send(b, "OnEnable"); }
                else if (!on && b.enableCalled) { b.enableCalled = false; Send(b, "OnDisable"); }
            }
            foreach (Transform child in go.m_Transform.children.ToArray()) Sync(child.gameObject);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object, or one outside any scene, is left as it is with no message, whereas
            // Unity logs a warning when DontDestroyOnLoad is given a non-root object.
            if (go == null || go.m_Transform.parent != null || !go.scene.IsValid()) return;
            go.m_Scene = new Scene { handle = SceneManager.DontDestroyHandle };
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj.destroyQueued) return;
            obj.destroyQueued = true;
            destroyQueue.Add(obj);
        }

        static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToList();
                destroyQueue.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var all = go.GetComponentsInChildren<Component>(true);
                foreach (Behaviour b in all.OfType<Behaviour>())
                    if (b.enableCalled) { b.enableCalled = false; Send(b, "OnDisable"); }
                foreach (Behaviour b in all.OfType<Behaviour>()) if (b.awoken) Send(b, "OnDestroy");
                foreach (Transform t in all.OfType<Transform>()) t.gameObject.destroyed = true;
                foreach (Component c in all) c.destroyed = true;
                go.m_Transform.Link(null);
                objects.RemoveAll(o => o.destroyed);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform on its own is silently ignored here. Unity also refuses
                // it, but logs an error.
                if (c is Transform) return;
                if (c is Behaviour b)
                {
                    if (b.enableCalled) { b.enableCalled = false; Send(b, "OnDisable"); }
                    if (b.awoken) Send(b, "OnDestroy");
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else obj.destroyed = true;
        }
    }

    // Instantiate: clones a hierarchy with its components' serialized fields; references inside it point at the clones.
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(original.GetType());
                for (Type t = original.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(Fields)) f.SetValue(copy, f.GetValue(original));
                copy.id = Object.NewId(); copy.destroyed = copy.destroyQueued = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = Copy(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            root.name = source.name + "(Clone)";
            root.m_Scene = Host.BuildingAssets ? default : SceneManager.GetActiveScene();
            if (parent != null)
            {
                Matrix4x4 world = source.transform.localToWorldMatrix;
                root.transform.Link(parent);
                if (worldStays)
                {
                    // Only position and rotation are carried over to keep the world pose, and the
                    // clone keeps the source's local scale. Unity's Instantiate in world space
                    // also keeps the world scale as closely as it can.
                    Matrix4x4 local = parent.worldToLocalMatrix * world;
                    root.transform.m_LocalPosition = local.GetColumn(3);
                    root.transform.m_LocalRotation = local.rotation;
                }
            }
            Host.Sync(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, true) { layer = source.layer, tag = source.tag, m_IsActive = source.m_IsActive };
            map[source] = copy;
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children) Copy(child.gameObject, map).transform.Link(copy.transform);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Serialized(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static FieldInfo[] Serialized(Type type)
        {
            if (serialized.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))
                        list.Add(f);
            return serialized[type] = list.ToArray();
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            // Any struct counts as serializable here, whereas Unity serializes a custom struct
            // only when it carries the Serializable attribute.
            if (t.IsValueType) return true;
            return t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !typeof(IDictionary).IsAssignableFrom(t);
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return value;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(Remap(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (type.IsValueType)
            {
                FieldInfo[] fields = Serialized(type);
                if (fields.All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || (f.FieldType.IsValueType && Serialized(f.FieldType).Length == 0))) return value;
                object boxed = value;
                foreach (FieldInfo f in fields) f.SetValue(boxed, Remap(f.GetValue(value), map));
                return boxed;
            }
            object instance = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(instance, f.GetValue(value));
            CopyFields(value, instance, map);
            return instance;
        }
    }
}
