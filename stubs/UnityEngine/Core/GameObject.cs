// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour (plain, written from the plugin's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_Transform;
        internal Scene m_Scene;
        [SerializeField] internal bool m_IsActive = true;
        string objectName;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            objectName = name;
            m_Scene = Host.BuildingAssets ? default : SceneManager.GetActiveScene();
            Host.Register(this);
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }
        internal GameObject(string name, bool raw) { objectName = name; Host.Register(this); }

        internal override string GetName() => objectName;
        internal override void SetName(string value) => objectName = value ?? "";
        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when a tag is
        /// set that is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string value) => tag == value;
        public bool activeSelf => m_IsActive;
        public bool activeInHierarchy => m_IsActive && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);
        public Scene scene => m_Transform.root.gameObject.m_Scene;
        public void SetActive(bool value)
        {
            if (m_IsActive == value) return;
            m_IsActive = value;
            Host.Sync(this);
        }

        internal void Attach(Component component)
        {
            component.m_GameObject = this;
            if (component is Transform t) { m_Transform = t; components.Insert(0, t); }
            else components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // Only the first type of each RequireComponent is added here; Unity adds every type
            // the attribute names, up to three.
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (need.m_Type0 != null && !GetComponent(need.m_Type0)) AddComponent(need.m_Type0);
            if (type == typeof(RectTransform)) return m_Transform is RectTransform existing ? existing : ReplaceTransform();
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Host.Sync(this);
            return component;
        }
        RectTransform ReplaceTransform()
        {
            var old = m_Transform;
            var rect = new RectTransform();
            components.Remove(old);
            Attach(rect);
            rect.TakeOver(old);
            old.destroyed = true;
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(m_Transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T item && !c.destroyed) found.Add(item);
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T item && !c.destroyed) found.Add(item);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        internal override string GetName() => m_GameObject.name;
        internal override void SetName(string value) => m_GameObject.name = value;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        internal bool awoken, enableCalled, started;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (m_GameObject != null) Host.Sync(m_GameObject); }
        }
        public bool isActiveAndEnabled => enableCalled;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
