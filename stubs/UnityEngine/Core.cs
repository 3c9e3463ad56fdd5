// Stand-in for the Unity engine's object model and frame loop (plain: one scene, one thread, frames stepped by the caller).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public partial class Object
    {
        private static int nextId;
        internal static readonly List<Object> live = new List<Object>();
        private static readonly List<Object> pendingDestroy = new List<Object>();

        private readonly int instanceId = ++nextId;
        private string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            live.Add(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public int GetInstanceID() => instanceId;

        public static void Destroy(Object obj)
        {
            if (obj is object && !obj.destroyed && !pendingDestroy.Contains(obj))
            {
                pendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is object && !obj.destroyed)
            {
                obj.DestroyNow();
            }
        }

        /// <summary>
        /// Does nothing in this stub, which has a single scene; Unity moves the root GameObject
        /// into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void FlushDestroyed()
        {
            Object[] now = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object obj in now)
            {
                if (!obj.destroyed)
                {
                    obj.DestroyNow();
                }
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            live.Remove(this);
            OnObjectDestroyed();
        }

        protected internal virtual void OnObjectDestroyed()
        {
        }

        protected internal virtual Object CloneForInstantiate() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            switch ((Object)original)
            {
                case GameObject go:
                    return (T)(Object)go.CloneHierarchy(parent);
                case Component c:
                    GameObject copy = c.gameObject.CloneHierarchy(parent);
                    int index = c.gameObject.components.IndexOf(c);
                    return (T)(Object)copy.components[index];
                default:
                    // This is a shallow member copy, so reference fields such as lists stay shared
                    // with the original, whereas Unity's Instantiate copies the serialized data
                    // into the clone.
                    Object clone = original.CloneForInstantiate();
                    clone.Reinit();
                    clone.name = original.name + "(Clone)";
                    return (T)clone;
            }
        }

        internal void Reinit()
        {
            typeof(Object).GetField(nameof(instanceId), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, ++nextId);
            destroyed = false;
            live.Add(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return live.Where(o => !o.destroyed && type.IsInstanceOfType(o) &&
                                   (includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy) &&
                                   (includeInactive || !(o is GameObject g) || g.activeInHierarchy))
                .ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Call(instance, "Awake");
            Messages.Call(instance, "OnEnable");
            return instance;
        }
    }

    public sealed partial class GameObject : Object
    {
        [ThreadStatic] internal static GameObject constructing;
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(typeof(Transform));
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any value is kept in this stub; Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted in this stub; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            var before = HierarchyBehaviours().Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            var after = HierarchyBehaviours().Where(b => b.isActiveAndEnabled).ToList();
            foreach (Behaviour b in before.Except(after))
            {
                Messages.Call(b, "OnDisable");
            }
            foreach (GameObject go in Hierarchy().Where(g => g.activeInHierarchy))
            {
                foreach (Component c in go.components.ToArray())
                {
                    c.WakeIfNeeded();
                }
            }
            foreach (Behaviour b in after.Except(before))
            {
                Messages.Call(b, "OnEnable");
            }
        }

        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
            {
                foreach (GameObject go in child.gameObject.Hierarchy())
                {
                    yield return go;
                }
            }
        }

        private IEnumerable<Behaviour> HierarchyBehaviours() => Hierarchy().SelectMany(g => g.components.OfType<Behaviour>());

        private Component Add(Type type)
        {
            GameObject previous = constructing;
            constructing = this;
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                constructing = previous;
            }
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing)
                {
                    return existing;
                }
                Transform old = transform;
                components.RemoveAt(0);
                var rect = (RectTransform)Add(typeof(RectTransform));
                components.Remove(rect);
                components.Insert(0, rect);
                rect.TakeOver(old);
                old.destroyed = true;
                live.Remove(old);
                return rect;
            }
            // [RequireComponent] is not honoured in this stub; Unity adds the required components
            // along with the requested one.
            Component component = Add(componentType);
            component.WakeIfNeeded();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Hierarchy()
            .Where(g => includeInactive || g.activeInHierarchy)
            .SelectMany(g => g.components.Where(c => !c.destroyed).OfType<T>())
            .ToArray();

        /// <summary>
        /// Inactive GameObjects are searched too in this stub, while Unity's overload without
        /// includeInactive skips components on inactive parents.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is object; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public static GameObject Find(string name) =>
            live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);

        internal GameObject CloneHierarchy(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, active = active };
            Copy(this, copy);
            if (parent is object)
            {
                copy.transform.SetParent(parent, false);
            }
            foreach (GameObject go in copy.Hierarchy().Where(g => g.activeInHierarchy).ToArray())
            {
                foreach (Component c in go.components.ToArray())
                {
                    c.WakeIfNeeded();
                }
            }
            return copy;
        }

        private static void Copy(GameObject from, GameObject to)
        {
            Transform source = from.transform;
            to.transform.localPosition = source.localPosition;
            to.transform.localRotation = source.localRotation;
            to.transform.localScale = source.localScale;
            foreach (Component c in from.components.Skip(1).Where(c => !c.destroyed))
            {
                // Every field, private or not, is copied member by member, and references to
                // objects inside the copied hierarchy still point at the originals; Unity copies
                // only serialized fields, leaves the rest at their initial values, and remaps
                // internal references to the new copies.
                var clone = (Component)c.CloneForInstantiate();
                clone.Reinit();
                clone.gameObject = to;
                clone.ResetLifecycle();
                to.components.Add(clone);
            }
            foreach (Transform child in source.children)
            {
                var childCopy = new GameObject(child.gameObject.name)
                {
                    layer = child.gameObject.layer,
                    tag = child.gameObject.tag,
                    active = child.gameObject.active,
                };
                childCopy.transform.SetParent(to.transform, false);
                Copy(child.gameObject, childCopy);
            }
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in Enumerable.Reverse(components.ToArray()))
            {
                if (!c.destroyed)
                {
                    c.DestroyNow();
                }
            }
            transform.SetParent(null, false);
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        private GameObject owner;
        internal bool awoken;

        public Component()
        {
            owner = GameObject.constructing;
        }

        public GameObject gameObject
        {
            get => owner;
            internal set => owner = value;
        }

        public Transform transform => owner.transform;

        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string tag) => owner.CompareTag(tag);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal virtual void ResetLifecycle()
        {
            awoken = false;
        }

        internal void WakeIfNeeded()
        {
            if (awoken || destroyed || !owner.activeInHierarchy)
            {
                return;
            }
            awoken = true;
            Messages.Call(this, "Awake");
            if (this is Behaviour b && b.enabled && !destroyed)
            {
                Messages.Call(this, "OnEnable");
            }
        }

        internal override void DestroyNow()
        {
            if (this is Behaviour b && awoken && b.isActiveAndEnabled)
            {
                Messages.Call(this, "OnDisable");
            }
            if (awoken)
            {
                Messages.Call(this, "OnDestroy");
            }
            // A destroyed Transform stays in its GameObject's list and is only marked destroyed;
            // Unity refuses to destroy a Transform on its own and logs an error.
            if (!(this is Transform))
            {
                owner.components.Remove(this);
            }
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy)
                {
                    Messages.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal override void ResetLifecycle()
        {
            base.ResetLifecycle();
            started = false;
            typeof(MonoBehaviour).GetField(nameof(coroutines), BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(this, new List<Coroutine>());
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // On an inactive GameObject the first Advance only marks the coroutine done, and Step
            // drops it later; Unity does not start it at all and logs an error.
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal void TakeOver(Transform old)
        {
            localPos = old.localPos;
            localRot = old.localRot;
            localScl = old.localScl;
            parentTransform = old.parentTransform;
            if (parentTransform is object)
            {
                parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            }
            children.AddRange(old.children);
            foreach (Transform child in children)
            {
                child.parentTransform = this;
            }
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentTransform is null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRot : parentTransform.rotation * localRot;
            set => localRot = (parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value).normalized;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => parentTransform is null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent => parentTransform;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform))
            {
                return;
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parentTransform?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 p = parent is null ? Vector3.one : parent.lossyScale;
                localScl = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
            }
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current is null)
                {
                    return null;
                }
            }
            return current;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPos + localRot * Vector3.Scale(localScl, p);
            return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform is null ? p : parentTransform.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRot) * (inParent - localPos);
            return new Vector3(v.x / localScl.x, v.y / localScl.y, v.z / localScl.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir != Vector3.zero)
            {
                rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public partial class RectTransform : Transform
    {
        // With the default centred anchors and pivot, the anchored position is the local position's x and y.
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 sizeDelta { get; set; }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private float resumeAt;
        private int lastFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Advance()
        {
            if (done || lastFrame == Time.frameCount)
            {
                return;
            }
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                done = true;
                return;
            }
            if (waitingOn is WaitForSeconds && Time.time < resumeAt || waitingOn is Coroutine c && !c.done)
            {
                return;
            }
            lastFrame = Time.frameCount;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        resumeAt = Time.time + wait.seconds;
                        break;
                }
                waitingOn = top.Current;
                return;
            }
            done = true;
        }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The one public frame step: the caller picks the delta, so runs are repeatable.
    public static partial class Engine
    {
        public static event Action FrameStarting;

        public static void Run(float seconds, float deltaTime)
        {
            // The frame count is rounded from seconds / deltaTime and is at least one, so Run(1,
            // 0.3f) steps 3 frames (0.9 s in all) and Run(0, 0.02f) still steps once.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / deltaTime));
            for (int i = 0; i < frames; i++)
            {
                Step(deltaTime);
            }
        }

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            // There is no time scale in this stub, so scaled and unscaled time always advance by
            // the same delta; Unity multiplies deltaTime by Time.timeScale and caps it at
            // maximumDeltaTime.
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.time += Time.deltaTime;
            FrameStarting?.Invoke();

            // No FixedUpdate or physics step runs in this loop, whereas Unity calls FixedUpdate on
            // its fixed timestep before Update.
            MonoBehaviour[] behaviours = Running();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
            {
                if (b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (Messages.Call(b, "Start") is IEnumerator routine)
                    {
                        b.StartCoroutine(routine);
                    }
                }
            }
            foreach (MonoBehaviour b in Running().Where(b => b.started))
            {
                Messages.Call(b, "Update");
            }
            foreach (MonoBehaviour b in Object.live.OfType<MonoBehaviour>().ToArray())
            {
                foreach (Coroutine c in b.coroutines.ToArray())
                {
                    c.Advance();
                    if (c.done)
                    {
                        b.coroutines.Remove(c);
                    }
                }
            }
            foreach (MonoBehaviour b in Running().Where(b => b.started))
            {
                Messages.Call(b, "LateUpdate");
            }
            Object.FlushDestroyed();
        }

        private static MonoBehaviour[] Running() =>
            Object.live.OfType<MonoBehaviour>().Where(b => b.awoken && b.isActiveAndEnabled).ToArray();
    }

    // Unity calls its messages by name, whatever their access.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static object Call(Object target, string message)
        {
            Type type = target.GetType();
            if (!cache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t is object && method is null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                cache[(type, message)] = method;
            }
            if (method is null || target.destroyed)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Info   :   Unity Log] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Error  :   Unity Log] " + message);
        public static void LogException(Exception exception) => LogError(exception);
    }
}
