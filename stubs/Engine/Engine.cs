// Stand-in for the Unity engine's player loop, as the host (example, tests) drives it: one Frame()
// call is one frame on a fixed clock, so runs repeat exactly. It sends the engine messages that
// behaviours declare (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy),
// runs coroutines, destroys objects at the end of the frame and copies prefabs into the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Engine
    {
        internal const float Step = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static long frame;
        private static readonly List<Object> doomed = new List<Object>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static float clock => frame * Step;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame()
        {
            frame++;
            foreach (var behaviour in Live())
            {
                if (!behaviour.started && behaviour.awake)
                {
                    behaviour.started = true;
                    if (Send(behaviour, "Start") is IEnumerator routine) StartRoutine((MonoBehaviour)behaviour, routine);
                }
            }
            // FixedUpdate is sent exactly once per Frame call. Unity instead sends it zero or more
            // times per frame, to keep pace with its own fixed timestep.
            foreach (var behaviour in Live()) Send(behaviour, "FixedUpdate");
            foreach (var behaviour in Live()) Send(behaviour, "Update");
            foreach (var routine in routines.ToArray()) if (routine.owner && routine.owner.gameObject.activeInHierarchy && routine.waitUntil <= frame) Advance(routine);
            routines.RemoveAll(routine => routine.stack.Count == 0 || !routine.owner);
            foreach (var behaviour in Live()) Send(behaviour, "LateUpdate");
            Flush();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>
        /// Ends the session: every object is destroyed, with its OnDisable and OnDestroy messages.
        /// </summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go && !go.transform.parent) Doom(go);
            Flush();
            objects.Clear();
            routines.Clear();
        }

        internal static void Doom(Object obj)
        {
            doomed.Add(obj);
        }

        internal static T Instantiate<T>(T original) where T : Object
        {
            var go = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<object, object>();
            Copy(go.transform, null, map).name = go.name + "(Clone)";
            foreach (var pair in map)
            {
                if (!(pair.Key is Component source) || source is Transform) continue;
                for (var type = source.GetType(); type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                {
                    // Every instance field declared below Behaviour or Component is copied,
                    // private and non-serialized ones included, whereas Unity's Instantiate copies
                    // only serialized fields.
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(pair.Value, Remap(field.GetValue(source), map));
                }
            }
            foreach (var pair in map) if (pair.Value is Component component) Wake(component);
            return (T)map[original];
        }

        private static void StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            routines.Add(coroutine);
            Advance(coroutine);
        }

        internal static void Wake(Component component)
        {
            if (!(component is Behaviour behaviour) || !component.gameObject.scene.IsValid() || !component.gameObject.activeInHierarchy) return;
            if (!behaviour.awake)
            {
                behaviour.awake = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled) Send(behaviour, "OnEnable");
        }

        internal static void Activate(GameObject go, bool active)
        {
            foreach (var behaviour in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (!behaviour.gameObject.activeInHierarchy && active) continue;
                if (active) Wake(behaviour);
                else if (behaviour.awake && behaviour.enabled) Send(behaviour, "OnDisable");
            }
        }

        private static GameObject Copy(Transform source, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            go.SetActive(source.gameObject.activeSelf);
            go.transform.localPosition = source.localPosition;
            go.transform.localRotation = source.localRotation;
            go.transform.localScale = source.localScale;
            go.transform.SetParent(parent, false);
            map[source.gameObject] = go;
            map[source] = go.transform;
            foreach (var component in source.gameObject.components)
            {
                if (component is Transform || !component) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.attached = go;
                if (clone is Behaviour behaviour) behaviour.enabled = ((Behaviour)component).enabled;
                go.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in source.children.ToArray()) Copy(child, go.transform, map);
            return go;
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            var type = value.GetType();
            if (value is Object || type.IsPrimitive || type.IsEnum) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            if (type.IsValueType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    field.SetValue(value, Remap(field.GetValue(value), map));
            }
            // Instances of any other class come back as the same reference, so the clone shares
            // them with the original; Unity copies serializable class fields by value instead.
            return value;
        }

        private static void Advance(Coroutine routine)
        {
            while (routine.stack.Count > 0)
            {
                var top = routine.stack.Peek();
                if (!top.MoveNext())
                {
                    routine.stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    routine.stack.Push(nested);
                    continue;
                }
                // Only WaitForSecondsRealtime is timed, in whole frames rounded up: 0.5 s gives
                // 0.5 / (1/60), about 30, less 0.001, ceiling 30, so the routine resumes 30 frames
                // on. Any other yielded value, null included, resumes next frame, while Unity also
                // honours other yield instructions such as WaitForSeconds.
                if (top.Current is WaitForSecondsRealtime wait) routine.waitUntil = frame + (long)Math.Ceiling(wait.seconds / Step - 1e-3);
                return;
            }
        }

        private static List<Behaviour> Live()
        {
            var result = new List<Behaviour>();
            foreach (var go in objects.ToArray())
            {
                if (!go || !go.activeInHierarchy || !go.scene.IsValid()) continue;
                foreach (var component in go.components) if (component is Behaviour behaviour && behaviour && behaviour.enabled) result.Add(behaviour);
            }
            return result;
        }

        private static void Flush()
        {
            while (doomed.Count > 0)
            {
                var obj = doomed[0];
                doomed.RemoveAt(0);
                if (!obj) continue;
                if (obj is GameObject go) Kill(go);
                else if (obj is Component component) Kill(component);
                else obj.destroyed = true;
            }
        }

        private static void Kill(GameObject go)
        {
            if (go.activeInHierarchy) Activate(go, false);
            foreach (var behaviour in go.GetComponentsInChildren<Behaviour>(true)) if (behaviour.awake) Send(behaviour, "OnDestroy");
            foreach (var component in go.GetComponentsInChildren<Component>(true))
            {
                component.destroyed = true;
                component.gameObject.destroyed = true;
                objects.Remove(component.gameObject);
            }
            go.transform.SetParent(null, false);
        }

        private static void Kill(Component component)
        {
            if (component is Behaviour behaviour && behaviour.awake)
            {
                if (behaviour.enabled && component.gameObject.activeInHierarchy) Send(behaviour, "OnDisable");
                Send(behaviour, "OnDestroy");
            }
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        private static object Send(Behaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null || !behaviour) return null;
            try
            {
                return method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException error)
            {
                Debug.LogError(error.InnerException);
                return null;
            }
        }
    }
}
