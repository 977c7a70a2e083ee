// A stand-in for the Unity engine: objects, components and their hierarchy, as the client uses them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    /// <summary>An object in the scene: its components, its children and whether it is active.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal readonly List<GameObject> Children = new();
        internal GameObject Parent;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            // Every object gets a RectTransform here, so transform is always a RectTransform;
            // Unity gives a plain Transform unless the object is a UI object.
            transform = AddComponent<RectTransform>();
        }

        public RectTransform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (Parent is null || Parent.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            if (component is MonoBehaviour behaviour) Loop.Added(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components) if (c is T t) return t;
            return null;
        }

        /// <summary>Turns the object on or off; behaviours that start or stop being active are told.</summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var before = new List<MonoBehaviour>();
            Collect(before, onlyActive: true);
            activeSelf = value;
            if (value)
            {
                var now = new List<MonoBehaviour>();
                Collect(now, onlyActive: true);
                foreach (var b in now) if (!before.Contains(b)) Loop.Enable(b);
            }
            else
            {
                foreach (var b in before) Loop.Disable(b);
            }
        }

        internal void Collect<T>(List<T> into, bool onlyActive) where T : class
        {
            if (onlyActive && !activeInHierarchy) return;
            foreach (var c in Components) if (c is T t) into.Add(t);
            foreach (var child in Children) child.Collect(into, onlyActive);
        }
    }

    /// <summary>A part of a game object.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public RectTransform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (var at = gameObject; at is not null; at = at.Parent)
                if (includeInactive || at.activeInHierarchy)
                    if (at.GetComponent<T>() is { } found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            gameObject.Collect(found, !includeInactive);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }
    }

    public class Transform : Component
    {
        /// <summary>Moves this object under another, or to the top of the scene with null.</summary>
        public void SetParent(Transform parent)
        {
            // Only the hierarchy changes here and no position is touched; in Unity, SetParent with
            // one argument keeps the world position by changing the local one.
            gameObject.Parent?.Children.Remove(gameObject);
            gameObject.Parent = parent?.gameObject;
            parent?.gameObject.Children.Add(gameObject);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here calls nothing; in Unity, turning a behaviour on or off calls its
        /// OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>A script: the loop calls its Awake, OnEnable, Start, Update, OnDisable and OnDestroy by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        internal readonly List<Coroutine> Running = new();

        /// <summary>
        /// The routine starts even on an inactive object; Unity refuses to start a coroutine there
        /// and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Running.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Running) c.Stop();
            Running.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed here; Unity's CreateInstance also calls its Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Sprite : Object { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
