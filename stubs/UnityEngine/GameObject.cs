// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool ActiveSelfField = true;
        internal bool KeepOnLoad;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Engine.Track(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// The tag setter here accepts any string, unlike Unity, which throws when the tag is not
        /// defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => ActiveSelfField;
        public bool activeInHierarchy => !Destroyed && ActiveSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (ActiveSelfField == value)
            {
                return;
            }
            var before = transform.SelfAndDescendants().SelectMany(t => t.gameObject.Components.OfType<MonoBehaviour>())
                .Where(b => b.isActiveAndEnabled).ToList();
            ActiveSelfField = value;
            if (value)
            {
                Engine.Awaken(this);
                foreach (MonoBehaviour b in transform.SelfAndDescendants().SelectMany(t => t.gameObject.Components.OfType<MonoBehaviour>()).ToList())
                {
                    if (b.isActiveAndEnabled && !before.Contains(b) && b.AwakeDone)
                    {
                        Engine.Send(b, "OnEnable");
                    }
                }
            }
            else
            {
                foreach (MonoBehaviour b in before)
                {
                    b.StopAllCoroutines();
                    Engine.Send(b, "OnDisable");
                }
            }
        }

        internal void Attach(Component c)
        {
            c.Owner = this;
            Components.Add(c);
            c.name = name;
            Engine.Track(c);
        }

        public override string name
        {
            get => base.name;
            set
            {
                base.name = value;
                foreach (Component c in Components)
                {
                    c.SetName(value);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    Transform old = transform;
                    var rect = new RectTransform();
                    rect.Owner = this;
                    rect.name = name;
                    rect.TakeOver(old);
                    Components[0] = rect;
                    Engine.Track(rect);
                    old.Destroyed = true;
                }
                return transform;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.WakeUp();
            }
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public static GameObject Find(string name) =>
            Engine.Live.OfType<GameObject>().FirstOrDefault(g => !g.Destroyed && g.activeInHierarchy && (g.name == name || g.transform.GetPath() == name.TrimStart('/')));

        internal bool Destroying;

        internal override void DestroyNow()
        {
            if (Destroying)
            {
                return;
            }
            Destroying = true;
            Transform own = transform;
            foreach (Transform child in own.Children.ToList())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in Components.ToList())
            {
                if (!c.Destroyed)
                {
                    c.DestroyNow();
                }
            }
            if (own.parent != null)
            {
                own.parent.Children.Remove(own);
            }
            base.DestroyNow();
            Engine.Live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;

        public override string name { get => base.name; set { if (Owner != null) Owner.name = value; else base.name = value; } }
        internal void SetName(string value) => base.name = value;
        public T GetComponent<T>() => Owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => Owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => Owner.transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => Owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => Owner.transform.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform and logs an error.
            if (this is Transform && Owner != null && !Owner.Destroying)
            {
                Owner.DestroyNow();
                return;
            }
            if (this is MonoBehaviour b && b.Awoken)
            {
                if (b.isActiveAndEnabled)
                {
                    Engine.Send(b, "OnDisable");
                }
                Engine.Send(b, "OnDestroy");
            }
            base.DestroyNow();
            if (!(this is Transform))
            {
                Owner?.Components.Remove(this);
            }
            Engine.Live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour b && b.AwakeDone && gameObject.activeInHierarchy)
                {
                    Engine.Send(b, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && Owner != null && Owner.activeInHierarchy && !Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, AwakeDone, Started;
        private readonly List<Coroutine> _routines = new List<Coroutine>();

        internal void WakeUp()
        {
            if (Awoken)
            {
                return;
            }
            Awoken = true;
            Engine.Send(this, "Awake");
            AwakeDone = true;
            if (!Destroyed && isActiveAndEnabled)
            {
                Engine.Send(this, "OnEnable");
            }
        }

        /// <summary>
        /// This stub starts the coroutine even when the GameObject is inactive, unlike Unity, which
        /// logs an error and does not start it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.Frames.Push(routine);
            _routines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Done = true;
                _routines.Remove(routine);
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in _routines)
            {
                c.Done = true;
            }
            _routines.Clear();
        }

        internal void StepRoutines()
        {
            foreach (Coroutine c in _routines.ToList())
            {
                if (!Destroyed && !c.Done && Ready(c))
                {
                    Advance(c);
                }
            }
        }

        private static bool Ready(Coroutine c)
        {
            switch (c.Waiting)
            {
                case null: return true;
                case float until: return Time.time + 1e-4f >= until;
                case Coroutine inner: return inner.Done;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case AsyncOperation operation: return operation.isDone;
                case IEnumerator nested: return true;
                default: return true;
            }
        }

        private void Advance(Coroutine c)
        {
            c.Waiting = null;
            while (c.Frames.Count > 0)
            {
                IEnumerator top = c.Frames.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.Frames.Clear();
                    break;
                }
                if (!more)
                {
                    c.Frames.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        c.Waiting = Time.time + wait.Seconds;
                        return;
                    case CustomYieldInstruction custom:
                        if (custom.keepWaiting)
                        {
                            c.Waiting = custom;
                            return;
                        }
                        continue;
                    case Coroutine inner:
                        if (!inner.Done)
                        {
                            c.Waiting = inner;
                            return;
                        }
                        continue;
                    case IEnumerator nested:
                        c.Frames.Push(nested);
                        continue;
                    case AsyncOperation operation:
                        c.Waiting = operation;
                        return;
                    default:
                        return;
                }
            }
            c.Done = true;
            _routines.Remove(c);
        }
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void TakeOver(Transform old)
        {
            _parent = old._parent;
            if (_parent != null)
            {
                _parent.Children[_parent.Children.IndexOf(old)] = this;
            }
            Children.AddRange(old.Children);
            foreach (Transform child in Children)
            {
                child._parent = this;
            }
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// This stub multiplies scales per axis and ignores parent rotation, as TransformPoint and
        /// InverseTransformPoint do. Unity derives these from full matrices, so results differ
        /// under rotated parents with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>
        /// This stub has no check against parenting a Transform to itself or to one of its
        /// descendants, and it sends no OnEnable or OnDisable when the move changes
        /// activeInHierarchy. Unity logs an error for such a parent and keeps the old one, and it
        /// does send those messages.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = _parent == null ? Vector3.one : _parent.lossyScale;
                localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// A root Transform here always reports index 0, and SetSiblingIndex does nothing for it.
        /// Unity orders root objects within their scene instead.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
            {
                return;
            }
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other)
                {
                    return true;
                }
            }
            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        internal string GetPath() => _parent == null ? gameObject.name : _parent.GetPath() + "/" + gameObject.name;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Div(local.x, scale.x), Div(local.y, scale.y), Div(local.z, scale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(position + vector);
        public void Rotate(Vector3 axis, float angle, Space relativeTo) => rotation = relativeTo == Space.Self ? rotation * Quaternion.AngleAxis(angle, axis) : Quaternion.AngleAxis(angle, axis) * rotation;

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in Children.ToList())
            {
                foreach (Transform t in child.SelfAndDescendants())
                {
                    yield return t;
                }
            }
        }

        internal new T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (Transform t in SelfAndDescendants())
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        internal new T[] GetComponentsInChildren<T>(bool includeInactive) =>
            SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        /// <summary>
        /// Inactive GameObjects are searched here too, unlike Unity, whose GetComponentInParent
        /// without arguments skips them.
        /// </summary>
        internal new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }
    }
}
