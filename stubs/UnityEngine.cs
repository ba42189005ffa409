// Stand-in for the Unity engine (namespace UnityEngine), written for this project: only the members
// MidaVia and the stand-in game call. Objects, components and their lifecycle (Awake on AddComponent or
// Instantiate, OnEnable, Start before the first Update, Update and FixedUpdate every frame, OnDestroy),
// coroutines and Invoke on a simulated clock that the host advances, hierarchies, cloning, plain maths,
// meshes, materials and textures as data, and a physics overlap query over the live colliders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";
        public virtual string name { get => m_name; set => m_name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && m_destroyed);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        /// <summary>
        /// Here the id is the runtime hash code, which two objects may share; Unity gives each live
        /// object its own id.
        /// </summary>
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object o)
        {
            if (o != null) Engine.PendingDestroy.Add(o);
        }

        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        /// <summary>Marks the object to outlive the end of a game session (the host's StopGame).</summary>
        public static void DontDestroyOnLoad(Object o)
        {
            // A component passed in is ignored here, while Unity keeps that component's whole
            // GameObject.
            if (o is GameObject go) go.m_keep = true;
        }

        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt; gives an empty
        /// array here, where Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(o => !o.m_destroyed && o.InScene && o.activeInHierarchy).SelectMany(o => o.m_components).OfType<T>()
                .Where(c => !c.m_destroyed).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // An original that is neither a GameObject nor a component, such as a material, leaves
            // source null and fails here, whereas Unity copies such objects.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Engine.Clone(source, parent, false);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Engine.Clone(source, null, false, position, rotation);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_active = true;
        [NonSerialized] internal bool m_isAsset, m_keep;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Objects.Add(this);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        internal bool InScene => !transform.root.gameObject.m_isAsset;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool before = activeInHierarchy;
            m_active = value;
            if (InScene && before != activeInHierarchy) Engine.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (InScene && activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            found.AddRange(go.m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (Transform child in go.transform.m_children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            // Activity is not checked on this walk; Unity's GetComponentInParent without
            // includeInactive returns only components on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awakened, m_started;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_isEnabled = true;

        public bool enabled
        {
            get => m_isEnabled;
            set
            {
                if (m_isEnabled == value) return;
                m_isEnabled = value;
                if (m_awakened && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_isEnabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal float ResumeAt;
        internal Coroutine WaitingFor;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity logs this as an error and returns null instead of throwing.
            if (!isActiveAndEnabled) throw new InvalidOperationException($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            var c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            Engine.Coroutines.Add(c);
            Engine.Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine c)
        {
            if (c != null) c.Done = true;
        }

        public void StopAllCoroutines()
        {
            // This also ends pending Invoke calls, since they run as coroutines here; Unity's
            // StopAllCoroutines leaves them alone.
            foreach (Coroutine c in Engine.Coroutines.Where(c => c.Owner == this)) c.Done = true;
        }

        /// <summary>
        /// An Invoke is a coroutine here, so it throws on an inactive object and ends once the
        /// component is disabled, while in Unity disabling the component does not cancel an Invoke.
        /// </summary>
        public void Invoke(string method, float time) => StartCoroutine(Invoker(method, time, -1f));
        public void InvokeRepeating(string method, float time, float repeatRate) => StartCoroutine(Invoker(method, time, repeatRate));
        /// <summary>
        /// Unlike Unity, where CancelInvoke touches only Invoke calls, this stops every coroutine
        /// of the component too.
        /// </summary>
        public void CancelInvoke() => StopAllCoroutines();

        private IEnumerator Invoker(string method, float time, float repeat)
        {
            MethodInfo m = Engine.Find(GetType(), method);
            yield return new WaitForSeconds(time);
            while (true)
            {
                m.Invoke(this, null);
                if (repeat < 0f) yield break;
                yield return new WaitForSeconds(repeat);
            }
        }
    }

    /// <summary>The engine's own loop: the host calls Frame to run one frame of the simulated game.</summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = m;
        }

        internal static void Call(Component c, string method)
        {
            MethodInfo m = Find(c.GetType(), method);
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError($"{method} of {c.GetType().Name} on {c.name} threw: {e.InnerException}");
            }
        }

        internal static void Awaken(Component c)
        {
            if (c.m_awakened || c.m_destroyed) return;
            c.m_awakened = true;
            Call(c, "Awake");
            if (c is Behaviour b && b.m_isEnabled && !c.m_destroyed) Call(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>(true).ToList())
            {
                if (!c.gameObject.activeInHierarchy && active) continue;
                if (active && !c.m_awakened) Awaken(c);
                else if (c is Behaviour b && b.m_isEnabled && c.m_awakened) Call(c, active ? "OnEnable" : "OnDisable");
            }
        }

        internal static GameObject Clone(GameObject source, Transform parent, bool asset, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.m_isAsset = asset;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.name = asset ? source.name : source.name + "(Clone)";
            if (copy.InScene && copy.activeInHierarchy)
                foreach (Component c in copy.GetComponentsInChildren<Component>()) Awaken(c);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components.Where(c => !(c is Transform) && !c.m_destroyed))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field not marked NonSerialized or readonly is copied, private ones
            // included; Unity's Instantiate copies only serialized fields, public or marked
            // SerializeField.
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly)
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                // Other values, plain class instances among them, end up shared by original and
                // copy; Unity gives a copy its own instance of each serializable class field.
                default: return value;
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList()) DestroyNow(child.gameObject);
                bool live = go.InScene;
                foreach (Component c in go.m_components.ToList()) DestroyComponent(c, live);
                go.transform.parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                Objects.Remove(go);
            }
            else if (o is Component c)
            {
                DestroyComponent(c, c.gameObject.InScene);
                c.gameObject.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }

        private static void DestroyComponent(Component c, bool live)
        {
            if (live && c.m_awakened)
            {
                if (c is Behaviour b && b.m_isEnabled && c.gameObject.activeInHierarchy) Call(c, "OnDisable");
                Call(c, "OnDestroy");
            }
            c.m_destroyed = true;
        }

        /// <summary>One frame: the clock moves on by dt, then FixedUpdate, Start, Update, coroutines and the destroys of the frame.</summary>
        internal static void Frame(float dt)
        {
            Time.frameCount++;
            // Unity runs FixedUpdate on its own fixed step, zero or more times a frame; here it
            // runs once per frame and fixedDeltaTime is overwritten with the frame's dt.
            Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            List<Behaviour> live = Objects.Where(o => !o.m_destroyed && o.InScene && o.activeInHierarchy)
                .SelectMany(o => o.m_components).OfType<Behaviour>().ToList();
            // In Unity a script's Start precedes its first FixedUpdate; this loop runs every
            // FixedUpdate of the frame before any Start.
            foreach (Behaviour b in live) Run(b, "FixedUpdate");
            foreach (Behaviour b in live)
            {
                if (!b.m_started && b.m_awakened && b.isActiveAndEnabled && !b.m_destroyed)
                {
                    b.m_started = true;
                    Call(b, "Start");
                }
                Run(b, "Update");
            }
            foreach (Coroutine c in Coroutines.ToList()) Step(c);
            Coroutines.RemoveAll(c => c.Done);
            foreach (Object o in PendingDestroy.ToList()) DestroyNow(o);
            PendingDestroy.Clear();
        }

        private static void Run(Behaviour b, string method)
        {
            // FixedUpdate may come before Start, Update only after it.
            bool ready = method == "FixedUpdate" ? b.m_awakened : b.m_started;
            if (ready && b.isActiveAndEnabled && !b.m_destroyed && Find(b.GetType(), method) != null) Call(b, method);
        }

        internal static void Step(Coroutine c)
        {
            while (!c.Done)
            {
                // Unity ends coroutines when the GameObject goes inactive or the component is
                // destroyed, not when the component is merely disabled; here disabling the owner
                // ends them too.
                if (c.Owner == null || !c.Owner.isActiveAndEnabled) { c.Done = true; return; }
                if (c.WaitingFor != null && !c.WaitingFor.Done) return;
                if (Time.time < c.ResumeAt) return;
                c.WaitingFor = null;
                IEnumerator top = c.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError($"Coroutine of {c.Owner.GetType().Name} threw: {e}");
                    c.Done = true;
                    return;
                }
                if (!more)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) c.Done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.ResumeAt = Time.time + w.m_Seconds; return;
                    case IEnumerator nested: c.Stack.Push(nested); continue;
                    case Coroutine other: c.WaitingFor = other; return;
                    default: c.ResumeAt = Time.time + 1e-6f; return;
                }
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        /// <summary>
        /// Unlike Unity, keeping the world position leaves localScale untouched, so lossyScale
        /// changes under a scaled parent, and moving under or out of an inactive parent calls no
        /// OnEnable or OnDisable.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>Unity's order: around z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            float yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI);
            float pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * 180.0 / Math.PI);
            return Euler(pitch, yaw, 0f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward;
                float yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI);
                float pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * 180.0 / Math.PI);
                // Roll is always dropped because only the forward direction is read, so Euler(0,
                // 0, 30).eulerAngles gives (0, 0, 0) here, where Unity returns z = 30.
                return new Vector3((pitch + 360f) % 360f, (yaw + 360f) % 360f, 0f);
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        /// <summary>
        /// Channels are compared exactly; Unity compares colours through Vector4, which treats very
        /// close values as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode();
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public Vector3 ClosestPoint(Vector3 p) => new Vector3(
            Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));

        public bool Intersects(Bounds o) => min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y
            && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence; Unity seeds its generator from an
        /// arbitrary value at startup.
        /// </summary>
        private static System.Random _random = new System.Random(12345);
        public static void InitState(int seed) => _random = new System.Random(seed);
        /// <summary>
        /// NextDouble never reaches 1, so value lies in [0, 1); Unity's value and float Range can
        /// return the upper bound.
        /// </summary>
        public static float value => (float)_random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : _random.Next(min, max);

        public static Vector3 onUnitSphere
        {
            get
            {
                // Normalising a point drawn in a cube crowds results toward the corner directions,
                // whereas Unity's onUnitSphere is spread evenly over the sphere.
                var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                return v.magnitude < 1e-3f ? Vector3.up : v.normalized;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>Where the engine's own lines go; the host points it at its log.</summary>
        internal static Action<string> Sink = Console.WriteLine;
        public static void Log(object message) => Sink(message?.ToString());
        public static void LogWarning(object message) => Sink("Warning: " + message);
        public static void LogError(object message) => Sink("Error: " + message);
    }

    public static class SystemInfo
    {
        /// <summary>Null on a batch-mode dedicated server; the host sets it when the game starts.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; internal set; } = Rendering.GraphicsDeviceType.Null;
    }

    public struct LayerMask
    {
        private static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_net", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
            "blocker", "pathblocker", "viewblock", "character_noenv", "vehicle", "", "", "smoke"
        };

        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>World-space box around the collider.</summary>
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 m_center, m_size = Vector3.one;
        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 size { get => m_size; set => m_size = value; }
        /// <summary>
        /// The box is scaled but not rotated, so under a rotated transform this differs from Unity,
        /// whose bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(m_center), Vector3.Scale(transform.lossyScale, m_size));
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 m_center;
        public float m_radius = 0.5f;
        public Vector3 center { get => m_center; set => m_center = value; }
        public float radius { get => m_radius; set => m_radius = value; }
        /// <summary>
        /// Only the x scale sizes the sphere here; Unity scales the radius by the largest absolute
        /// scale axis.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(m_center), Vector3.one * (2f * m_radius * transform.lossyScale.x));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 m_center;
        public float m_radius = 0.5f, m_height = 2f;
        public Vector3 center { get => m_center; set => m_center = value; }
        public float radius { get => m_radius; set => m_radius = value; }
        public float height { get => m_height; set => m_height = value; }
        /// <summary>
        /// The capsule always runs along local y and ignores rotation; Unity's CapsuleCollider can
        /// run along x, y or z and rotates its bounds.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(m_center),
            Vector3.Scale(transform.lossyScale, new Vector3(2f * m_radius, m_height, 2f * m_radius)));
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }

        public override Bounds bounds => m_mesh == null ? new Bounds(transform.position, Vector3.zero)
            : new Bounds(transform.TransformPoint(m_mesh.bounds.center), Vector3.Scale(transform.lossyScale, m_mesh.bounds.size));
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 centerOfMass;
        public bool isKinematic;
        public float mass = 1f;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    }

    public static class Physics
    {
        /// <summary>The live, enabled colliders on the layers of the mask whose bounds reach within radius of the position.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            int n = 0;
            foreach (GameObject go in Engine.Objects)
            {
                if (go.m_destroyed || !go.InScene || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                // The test uses each collider's axis-aligned bounds, not its real shape, so a
                // sphere collider counts once the query reaches its box corner; Unity tests the
                // exact shape.
                foreach (Collider c in go.m_components.OfType<Collider>())
                    if (!c.m_destroyed && c.enabled && n < results.Length && Vector3.Distance(c.bounds.ClosestPoint(position), position) <= radius)
                        results[n++] = c;
            }
            return n;
        }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These arrays are public fields handed out as they are, so editing an element changes the
        /// mesh; Unity's vertices, triangles and normals getters return copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// Bounds change only through RecalculateBounds; Unity recomputes them when triangles are
        /// assigned.
        /// </summary>
        public Bounds bounds { get; private set; }

        /// <summary>As in Unity, a mesh marked no longer readable keeps its data on the GPU only.</summary>
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            normals = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]], vertices[triangles[i + 2]] - vertices[triangles[i]]);
                for (int k = 0; k < 3; k++) normals[triangles[i + k]] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        /// <summary>
        /// Both properties reach the same mesh here, unlike Unity, where reading mesh makes and
        /// assigns a private copy of the shared mesh.
        /// </summary>
        public Mesh mesh { get => m_mesh; set => m_mesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] m_materials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => m_materials.FirstOrDefault(); set => m_materials = new[] { value }; }
        /// <summary>
        /// Reading material gives the shared one here, so edits through it reach every renderer
        /// using it; Unity hands back a copy owned by this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        public Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        public Color startColor, endColor;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public sealed class Shader : Object
    {
        /// <summary>The shaders the game has loaded; Find sees only these.</summary>
        internal static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static Shader Find(string name) => Loaded.TryGetValue(name, out Shader s) ? s : null;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public readonly Dictionary<int, object> m_properties = new Dictionary<int, object>();
        public readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, object> p in source.m_properties) m_properties[p.Key] = p.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        /// <summary>
        /// True only once a value has been set for the id; Unity's HasProperty asks whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(int id) => m_properties.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => m_properties.TryGetValue(id, out object v) ? v as Texture : null;
        public void SetTexture(int id, Texture t) => m_properties[id] = t;
        public Color GetColor(int id) => m_properties.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetColor(int id, Color c) => m_properties[id] = c;
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int width, height, anisoLevel = 1;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        [NonSerialized] internal Color32[] m_pixels;
    }

    public sealed class Texture2D : Texture
    {
        public bool isReadable { get; private set; } = true;
        public bool mipmaps { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            mipmaps = mipChain;
            m_pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => isReadable ? (Color32[])m_pixels.Clone() : throw new InvalidOperationException($"Texture '{name}' is not readable");
        public void SetPixels32(Color32[] pixels) => m_pixels = (Color32[])pixels.Clone();

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    m_pixels[(destY + y) * width + destX + x] = from.m_pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => isReadable &= !makeNoLongerReadable;
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height, m_pixels = new Color32[width * height] };

        public static void ReleaseTemporary(RenderTexture texture) => texture.m_destroyed = true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (Rendering.GraphicsDeviceType.Null == SystemInfo.graphicsDeviceType) throw new InvalidOperationException("no graphics device");
            // Pixels copy only between textures of the same pixel count, otherwise the destination
            // stays as it was; Unity scales the source into the destination.
            if (source.m_pixels != null && source.m_pixels.Length == dest.m_pixels.Length) dest.m_pixels = (Color32[])source.m_pixels.Clone();
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
    }

    public sealed class Light : Behaviour
    {
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
    }

    public sealed class AudioSource : Behaviour { }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public sealed class ParticleSystem : Component
    {
        public ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        public MainModule main => new MainModule(this);

        /// <summary>As in Unity, a handle on the system: setting through a copy changes the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;
            public ParticleSystemScalingMode scalingMode { get => _system.m_scalingMode; set => _system.m_scalingMode = value; }
        }
    }

    /// <summary>
    /// Not a Unity file here: the stand-in's own text format, one line an entry. "object path : Component ..."
    /// makes a GameObject (children by path), "material name shader [texture property=name ...]" a material,
    /// "renderer path material" gives a renderer its material, "sprite name" a blank sprite, '#' a comment.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromMemory(byte[] bytes) => LoadFromStream(new MemoryStream(bytes));

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            var objects = new Dictionary<string, GameObject>();
            var materials = new Dictionary<string, Material>();
            using var reader = new StreamReader(stream);
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0].StartsWith("#")) continue;
                switch (words[0])
                {
                    case "object":
                        string path = words[1];
                        int slash = path.LastIndexOf('/');
                        var go = new GameObject(path.Substring(slash + 1));
                        // A path without a slash becomes a top-level asset; a child's parent path
                        // must come on an earlier line, or the dictionary lookup throws.
                        if (slash < 0)
                        {
                            go.m_isAsset = true;
                            bundle._assets[path] = go;
                        }
                        else go.transform.SetParent(objects[path.Substring(0, slash)].transform, false);
                        objects[path] = go;
                        foreach (string type in words.Skip(3)) go.AddComponent(ResolveType(type));
                        break;
                    case "material":
                        var material = new Material(new Shader { name = words[2] }) { name = words[1] };
                        foreach (string texture in words.Skip(3))
                        {
                            string[] kv = texture.Split('=');
                            material.SetTexture(Shader.PropertyToID(kv[0]), new Texture2D(4, 4) { name = kv[1] });
                        }
                        materials[words[1]] = material;
                        break;
                    case "renderer":
                        objects[words[1]].GetComponent<Renderer>().sharedMaterial = materials[words[2]];
                        break;
                    // A mesh line, left out of the format note above, gives the object's
                    // MeshFilter a unit box under the given name.
                    case "mesh":
                        objects[words[1]].GetComponent<MeshFilter>().sharedMesh = Primitive(words[2]);
                        break;
                    case "sprite":
                        bundle._assets[words[1]] = Sprite.Create(new Texture2D(4, 4) { name = words[1] }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                        break;
                }
            }
            return bundle;
        }

        /// <summary>A box of one unit, named as asked: the placeholder for a model's mesh.</summary>
        internal static Mesh Primitive(string name)
        {
            var mesh = new Mesh { name = name };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, (i >> 1 & 1), (i >> 2 & 1) - 0.5f));
            mesh.vertices = v.ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            return mesh;
        }

        internal static Type ResolveType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name) ?? a.GetType("UnityEngine." + name)).FirstOrDefault(t => t != null)
            ?? throw new InvalidDataException($"Unknown component type '{name}' in the asset bundle");

        /// <summary>
        /// Only top-level objects and sprites are stored by name, so a material cannot be loaded
        /// from a bundle here, unlike Unity.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out Object o) ? o as T : null;
        /// <summary>
        /// Empty here; Unity's Unload(true) also destroys the objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
