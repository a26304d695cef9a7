// Stand-in for the Unity engine (UnityEngine.dll): objects, components, the transform hierarchy,
// Instantiate/Destroy and the frame routine. Written from what this project's plugins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public override int GetHashCode() => _id;
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && Destroyed;
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool Alive(Object o) => (object)o != null && !o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = Alive(a), aliveB = Alive(b);
            if (!aliveA || !aliveB)
            {
                return aliveA == aliveB;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float delay)
        {
            if (!Alive(obj))
            {
                return;
            }
            Engine.QueueDestroy(obj, delay);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so an asset is destroyed like any
        /// scene object. Unity refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj))
            {
                return;
            }
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null)
            {
                // The root of the target's hierarchy is marked, so a call on a child keeps its
                // whole tree. Unity applies DontDestroyOnLoad only to root objects and only warns
                // when it is called on a child.
                go.transform.root.gameObject.KeepOnLoad = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation, true);

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (!Alive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null)
            {
                Object copy = (Object)Engine.CopyObject(original, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = Engine.CloneHierarchy(source);
            clone.name = source.name + "(Clone)";
            if (parent != null)
            {
                // worldPositionStays is always false here, so the argument given to Instantiate
                // has no effect. Unity keeps the clone's world position when it is true.
                clone.transform.SetParent(parent, false);
            }
            if (position.HasValue)
            {
                clone.transform.position = position.Value;
                clone.transform.rotation = rotation.Value;
            }
            Engine.Awaken(clone);
            if (original is Component component)
            {
                int index = Array.IndexOf(source.GetComponents<Component>(), component);
                return clone.GetComponents<Component>()[index];
            }
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Engine.Live.OfType<T>().Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// sortMode is ignored and results come in tracking order. Unity sorts by instance ID when
        /// asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The tooltip text is dropped. Unity's attribute keeps it in its tooltip field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    /// <summary>
    /// The frame routine of the stand-in engine: Awake on add, Start before the first update,
    /// FixedUpdate, the physics step's trigger messages, Update and LateUpdate every frame,
    /// coroutines stepped, destroys applied at frame end.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<(Object target, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Track(Object o) => Live.Add(o);

        internal static void QueueDestroy(Object obj, float delay) => Doomed.Add((obj, Time.time + delay));

        /// <summary>Calls a Unity message (Awake, Start, Update, OnTriggerEnter...) on a behaviour if its class declares it.</summary>
        public static void Send(object target, string message, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), message, Array.ConvertAll(args, arg => arg.GetType()));
            if (method == null)
            {
                return;
            }
            object result;
            try
            {
                result = method.Invoke(target, args);
            }
            catch (TargetInvocationException error)
            {
                // As the engine does, an exception in a message is logged and the caller goes on.
                Debug.LogException(error.InnerException);
                return;
            }
            if (result is IEnumerator routine && target is MonoBehaviour behaviour)
            {
                behaviour.StartCoroutine(routine);
            }
        }

        private static MethodInfo Find(Type type, string message, Type[] parameters)
        {
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                }
                Methods[(type, message)] = method;
            }
            return method;
        }

        internal static void Awaken(GameObject root)
        {
            if (!root.activeInHierarchy)
            {
                return;
            }
            foreach (Transform t in root.transform.SelfAndDescendants().ToList())
            {
                if (!t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (MonoBehaviour b in t.gameObject.Components.OfType<MonoBehaviour>().ToList())
                {
                    b.WakeUp();
                }
            }
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            // fixedDeltaTime follows dt, and FixedUpdate is sent exactly once a frame below. Unity
            // runs FixedUpdate zero or more times a frame on its own fixed step.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.fixedTime += dt;
            Time.frameCount++;
            foreach (MonoBehaviour b in Running().Where(b => !b.Started))
            {
                if (b.isActiveAndEnabled && !b.Started)
                {
                    b.Started = true;
                    Send(b, "Start");
                }
            }
            foreach (string message in new[] { "FixedUpdate", "Update" })
            {
                if (message == "Update")
                {
                    // The physics step follows FixedUpdate, as the engine's does.
                    Physics.Step();
                }
                foreach (MonoBehaviour b in Running())
                {
                    if (b.isActiveAndEnabled && b.Started)
                    {
                        Send(b, message);
                    }
                }
            }
            foreach (MonoBehaviour b in Running())
            {
                if (b.gameObject.activeInHierarchy)
                {
                    b.StepRoutines();
                }
            }
            foreach (MonoBehaviour b in Running())
            {
                if (b.isActiveAndEnabled && b.Started)
                {
                    Send(b, "LateUpdate");
                }
            }
            FlushDestroyed();
        }

        private static List<MonoBehaviour> Running() =>
            Live.OfType<MonoBehaviour>().Where(b => !b.Destroyed && b.Awoken).ToList();

        /// <summary>Applies the destroys that are due.</summary>
        public static void FlushDestroyed()
        {
            foreach ((Object target, float at) in Doomed.ToList())
            {
                if (at <= Time.time + 1e-4f)
                {
                    Doomed.Remove((target, at));
                    if (!target.Destroyed)
                    {
                        target.DestroyNow();
                    }
                }
            }
        }

        /// <summary>Destroys every scene object but those kept with DontDestroyOnLoad, as a scene change does.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.KeepOnLoad).ToList())
            {
                if (!go.Destroyed)
                {
                    go.DestroyNow();
                }
            }
            Doomed.Clear();
        }

        internal static GameObject CloneHierarchy(GameObject source)
        {
            var map = new Dictionary<object, object>();
            List<Transform> all = source.transform.SelfAndDescendants().ToList();
            foreach (Transform t in all)
            {
                var go = new GameObject(t.gameObject.name);
                if (t is RectTransform)
                {
                    go.AddComponent(typeof(RectTransform));
                }
                go.layer = t.gameObject.layer;
                go.tag = t.gameObject.tag;
                go.ActiveSelfField = t.gameObject.activeSelf;
                map[t.gameObject] = go;
                map[t] = go.transform;
            }
            foreach (Transform t in all)
            {
                var go = (GameObject)map[t.gameObject];
                if (t != source.transform)
                {
                    go.transform.SetParent((Transform)map[t.parent], false);
                }
                go.transform.localPosition = t.localPosition;
                go.transform.localRotation = t.localRotation;
                go.transform.localScale = t.localScale;
                foreach (Component c in t.gameObject.Components)
                {
                    if (c is Transform)
                    {
                        continue;
                    }
                    map[c] = NewInstance(c.GetType());
                }
            }
            foreach (Transform t in all)
            {
                var go = (GameObject)map[t.gameObject];
                foreach (Component c in t.gameObject.Components)
                {
                    if (c is Transform)
                    {
                        if (c is RectTransform rect)
                        {
                            CopyFields(rect, go.transform, map, typeof(Transform));
                        }
                        continue;
                    }
                    var copy = (Component)map[c];
                    CopyFields(c, copy, map, typeof(Component));
                    go.Attach(copy);
                }
            }
            return (GameObject)map[source];
        }

        private static object NewInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map, Type stop)
        {
            for (Type t = from.GetType(); t != null && t != stop && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && !field.IsPublic || field.IsDefined(typeof(NonSerializedAttribute)) || !Serialized(field))
                    {
                        continue;
                    }
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        private static bool Serialized(FieldInfo field) =>
            field.IsPublic || field.IsDefined(typeof(SerializeField)) || field.DeclaringType.Assembly == typeof(Engine).Assembly;

        /// <summary>Copies an asset as Instantiate does: a new object of its type, its fields copied; the objects they name stay shared.</summary>
        internal static object CopyObject(object value, Dictionary<object, object> map) => CopyValue(value, map, true);

        private static object CopyValue(object value, Dictionary<object, object> map, bool asset = false)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || value is Delegate)
            {
                return value;
            }
            if (map.TryGetValue(value, out object mapped))
            {
                return mapped;
            }
            Type type = value.GetType();
            if (value is Object && !(value is ScriptableObject) && !asset || type.Namespace == "System.Reflection" || value is Type)
            {
                return value;
            }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map));
                }
                return list;
            }
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute)) && !(value is Object))
            {
                return value;
            }
            object result = type.IsValueType ? value : NewInstance(type);
            if (!type.IsValueType)
            {
                map[value] = result;
            }
            // Every instance field of a nested value is copied here, private and NonSerialized
            // ones included. Unity copies only the fields it serializes.
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsStatic)
                    {
                        field.SetValue(result, CopyValue(field.GetValue(value), map));
                    }
                }
            }
            return result;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs. Unity's CreateInstance also sends Awake and OnEnable to the
        /// new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float seconds) { _until = Time.realtimeSinceStartup + seconds; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public override bool keepWaiting => _predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// The operation starts as done. Unity's reports false until its work finishes.
        /// </summary>
        public bool isDone { get; protected internal set; } = true;
    }
}
