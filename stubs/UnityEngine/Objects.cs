// Stand-in for the game's Unity engine (UnityEngine): objects, components and transforms.
// The engine itself is not rebuilt; objects live in one world list that the physics stand-in reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        private bool destroyed;

        public string name;

        public int GetInstanceID() => instanceId;

        /// <summary>As in Unity, a destroyed object compares equal to null from then on.</summary>
        public static void Destroy(Object obj)
        {
            // The object and its components compare equal to null straight after this call. Unity
            // waits until the end of the current frame's update loop before it destroys the
            // object.
            if (obj) obj.OnDestroy();
        }

        internal virtual void OnDestroy() { destroyed = true; }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => instanceId;
    }

    public class GameObject : Object
    {
        /// <summary>Every object that exists, the world the physics queries read.</summary>
        internal static readonly List<GameObject> World = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            World.Add(this);
        }

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            World.Remove(this);
            foreach (Component component in components) component.OnDestroy();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroy();
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            foreach (Component component in gameObject.components)
                if (component && component is T match) return match;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            Collect(gameObject, found);
            return found.ToArray();
        }

        /// <summary>This object first, then its children depth first, as Unity orders them.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, unlike Unity, whose GetComponentInParent skips
            // components on inactive objects unless asked to include them.
            for (Transform t = transform; t != null; t = t.parent)
                foreach (Component component in t.gameObject.components)
                    if (component && component is T match) return match;
            return default;
        }

        private static void Collect<T>(GameObject owner, List<T> found)
        {
            foreach (Component component in owner.components)
                if (component && component is T match) found.Add(match);
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            Collect(t.gameObject, found);
            foreach (Transform child in t.children) CollectInChildren(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Position and rotation relative to the parent; the world pose is composed from it.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        /// <summary>Keeps the local position and rotation, so they now count from the new parent.</summary>
        public void SetParent(Transform newParent)
        {
            // Unity's one-argument SetParent keeps the world position and rotation instead and
            // recomputes the local values from them.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }
}
