// Stands in for UnityEngine.GameObject: a named, activatable holder of components with a RectTransform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly RectTransform rectTransform;
        internal bool prefabRoot;
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here, even outside a canvas; Unity gives a plain
            // Transform unless a UI component needs a RectTransform.
            rectTransform = new RectTransform();
            rectTransform.owner = this;
            components.Add(rectTransform);
            EngineLoop.Register(this);
        }

        public Transform transform { get { return rectTransform; } }
        public bool activeSelf { get { return active; } internal set { active = value; } }
        public bool activeInHierarchy { get { return active && (rectTransform.parent == null || rectTransform.parent.gameObject.activeInHierarchy); } }
        internal bool IsPrefab { get { return prefabRoot || rectTransform.parent != null && rectTransform.parent.gameObject.IsPrefab; } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Activation sends Awake to components not yet awoken but no OnEnable, and
            // deactivating sends no OnDisable, unlike Unity.
            if (value) EngineLoop.Activated(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (EngineLoop.building == 0)
            {
                foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (GetComponent(r.type) == null) AddComponent(r.type);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            EngineLoop.Register(c);
            if (c is MonoBehaviour b) EngineLoop.Added(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            return components.Find(type.IsInstanceOfType);
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var c in components)
            {
                if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.rectTransform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
    }
}
