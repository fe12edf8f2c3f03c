// Stand-in for the Unity engine's object model: Object lifetime, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, scenes, coroutines, Time and Debug. Written from this repository's
// callers; nothing is drawn and no physics runs. Host.Engine is the frame loop that the host calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj) Host.Engine.Doom(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Host.Engine.Instantiate(original);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object does not equal null here; Unity's
        /// Equals treats it as null, as the == operator does.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.attached = this;
            components.Add(transform);
            Host.Engine.objects.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => new Scene(!destroyed && !transform.root.gameObject.asset);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Host.Engine.Activate(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.attached = this;
            components.Add(component);
            if (component is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            Host.Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components) if (component is T found && component) return found;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (var component in components) if (component is T found && component) result.Add(found);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node; node = node.parent)
            {
                var found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            result.AddRange(node.gameObject.GetComponents<T>());
            foreach (var child in node.children) Collect(child, includeInactive, result);
        }
    }

    public class Component : Object
    {
        internal GameObject attached;

        public GameObject gameObject => attached;

        public Transform transform => attached.transform;

        public override string name
        {
            get { return attached.name; }
            set { attached.name = value; }
        }

        public T GetComponent<T>()
        {
            return attached.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return attached.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return attached.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return attached.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return attached.GetComponentInParent<T>();
        }
    }

    public class Behaviour : Component
    {
        internal bool awake, started;

        /// <summary>
        /// Setting enabled here only stores the flag, whereas Unity calls OnEnable or OnDisable
        /// when it changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    internal sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal long waitUntil;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentNode;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentNode; }
            set { SetParent(value, true); }
        }

        public Transform root => parentNode ? parentNode.root : this;

        public Vector3 position
        {
            get { return localToWorldMatrix.MultiplyPoint3x4(Vector3.zero); }
            set { localPosition = parentNode ? parentNode.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentNode ? parentNode.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            var world = localToWorldMatrix;
            if (parentNode) parentNode.children.Remove(this);
            parentNode = value;
            if (value) value.children.Add(this);
            // Only localPosition is recomputed to keep the world position, while Unity also
            // adjusts localRotation and localScale under the new parent.
            if (!worldPositionStays) return;
            var local = value ? value.worldToLocalMatrix * world : world;
            localPosition = local.MultiplyPoint3x4(Vector3.zero);
        }

        public bool IsChildOf(Transform other)
        {
            for (var node = this; node; node = node.parentNode) if (node == other) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
            {
                node = node.children.Find(child => child.name == part);
                if (!node) return null;
            }
            return node;
        }
    }

    public static class Time
    {
        public static float deltaTime => Host.Engine.Step;

        /// <summary>
        /// fixedDeltaTime equals the frame step here; in Unity it is a separate setting,
        /// independent of the frame rate.
        /// </summary>
        public static float fixedDeltaTime => Host.Engine.Step;

        public static float unscaledTime => Host.Engine.clock;

        /// <summary>
        /// realtimeSinceStartup reads the same frame clock as unscaledTime, whereas in Unity it is
        /// real time that keeps advancing within a frame.
        /// </summary>
        public static float realtimeSinceStartup => Host.Engine.clock;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Info   : Unity Log] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error  : Unity Log] " + message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        public bool IsValid()
        {
            return valid;
        }
    }
}
