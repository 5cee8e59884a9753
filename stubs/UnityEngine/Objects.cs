// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// ScriptableObject, Resources): only what the plug-in and the other stand-ins call, with the engine's plain behaviour.
// Lifecycle messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy) are found by
// reflection like the engine does; the frame loop that sends the per-frame ones is PlayerLoop.Step (Loop.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every Object takes the next instance id and joins a shared live table when it is built.
    /// Destroy queues an object with the game time it falls due, and FlushDestroyed drains that
    /// queue; DestroyImmediate acts at once. The DestroyNow overrides tear down child objects
    /// first, then components, then the transform. Lifecycle messages, copying and scheduling are
    /// handed to Lifecycle, Cloner, Coroutines and Invokes.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 1 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    /// <summary>Marks engine bookkeeping fields that Instantiate does not copy.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NoCloneAttribute : Attribute { }

    public partial class Object
    {
        private static int s_nextId;
        // every live object by instance id (insertion order = creation order while nothing is removed)
        internal static readonly Dictionary<int, Object> s_live = new();
        private static readonly List<(Object obj, float at)> s_pendingDestroy = new();

        private int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad;

        public Object() { Register(this); }

        internal static void Register(Object o)
        {
            o.m_instanceId = ++s_nextId;
            o.m_name ??= "";
            s_live[o.m_instanceId] = o;
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        /// <summary>
        /// The flags are only stored, and nothing in this file acts on them. Also,
        /// DontUnloadUnusedAsset has the value 1 in this stub, while Unity gives it 32 alongside
        /// several other flags.
        /// </summary>
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        internal void ThrowIfDestroyed()
        {
            if (m_destroyed)
                throw new MissingReferenceException($"{GetType().Name} '{GetName()}' was destroyed and is used again.");
        }

        // --- null semantics of the engine ---
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null, bNull = b is null;
            if (aNull && bNull) return true;
            if (bNull) return a.m_destroyed;
            if (aNull) return b.m_destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_instanceId;

        // --- destruction ---
        /// <summary>Destroys at the end of the current frame (or after <paramref name="t"/> seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is Transform)
            {
                Debug.LogError($"Destroy: the Transform of '{obj.name}' cannot be destroyed on its own; destroy its GameObject.");
                return;
            }
            s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is Transform)
            {
                Debug.LogError($"Destroy: the Transform of '{obj.name}' cannot be destroyed on its own; destroy its GameObject.");
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>Runs the destructions that are due (called by the frame loop at the end of a frame).</summary>
        internal static void FlushDestroyed()
        {
            if (s_pendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < s_pendingDestroy.Count; i++)
            {
                var (obj, at) = s_pendingDestroy[i];
                if (at <= Time.time)
                {
                    due.Add(obj);
                    s_pendingDestroy.RemoveAt(i--);
                }
            }
            foreach (var obj in due)
                if (!obj.m_destroyed) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(m_instanceId);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null) return;
            var go = target as GameObject ?? (target as Component)?.m_gameObject;
            // For an object under a parent, this stub marks its root instead, so the whole
            // hierarchy survives. Unity only honours DontDestroyOnLoad for root GameObjects or
            // components on them, and only warns for others.
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            else target.m_dontDestroyOnLoad = true;
        }

        // --- finding ---
        internal static IEnumerable<Object> Live(FindObjectsSortMode sort = FindObjectsSortMode.None)
        {
            var all = s_live.Values.Where(o => !o.m_destroyed);
            return sort == FindObjectsSortMode.InstanceID ? all.OrderBy(o => o.m_instanceId).ToList() : all.ToList();
        }

        // Objects "in the scene": components of active game objects, active game objects, other live objects.
        internal static bool InScene(Object o) => o switch
        {
            Component c => c.m_gameObject != null && c.m_gameObject.activeInHierarchy,
            GameObject g => g.activeInHierarchy,
            _ => true,
        };

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Live(sortMode).OfType<T>().Where(InScene).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => Live(sortMode).Where(o => type.IsInstanceOfType(o) && InScene(o)).ToArray();

        // --- cloning ---
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, true, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
    }

    public sealed partial class GameObject : Object
    {
        [NoClone] internal readonly List<Component> m_components = new();
        [NoClone] internal Transform m_transform;
        [NoClone] internal bool m_activeSelf = true;
        /// <summary>
        /// Any int is accepted here, while Unity only allows layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set here, while Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get { ThrowIfDestroyed(); return m_transform; } }
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (var t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }
        public SceneManagement.Scene scene => m_dontDestroyOnLoad || (m_transform.root.m_gameObject.m_dontDestroyOnLoad)
            ? SceneManagement.SceneManager.DontDestroyScene : SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            Lifecycle.ActivationChanged(this, was);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public static GameObject Find(string name)
        {
            foreach (var o in Live(FindObjectsSortMode.InstanceID))
                if (o is GameObject g && g.activeInHierarchy && g.m_transform.m_parent == null)
                {
                    if (g.name == name) return g;
                    int slash = name.IndexOf('/');
                    if (slash > 0 && g.name == name.Substring(0, slash))
                    {
                        var t = g.m_transform.Find(name.Substring(slash + 1));
                        if (t != null && t.m_gameObject.activeInHierarchy) return t.m_gameObject;
                    }
                }
            foreach (var o in Live(FindObjectsSortMode.InstanceID))
                if (o is GameObject g && g.activeInHierarchy && g.name == name) return g;
            return null;
        }

        // --- components ---
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            if (componentType == typeof(RectTransform)) return m_transform as RectTransform ?? m_transform.BecomeRect();
            if (typeof(Transform).IsAssignableFrom(componentType)) return null;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Lifecycle.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            ThrowIfDestroyed();
            foreach (var c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type)
        {
            ThrowIfDestroyed();
            return m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => Lifecycle.InChildren(this, type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Lifecycle.InChildren(this, typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Lifecycle.InChildren(this, type, includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Lifecycle.InParents(this, type, includeInactive).FirstOrDefault();

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool wasActive = activeInHierarchy;
            // children first go down with the parent
            foreach (var child in m_transform.m_children.ToArray())
                child.m_gameObject.DestroyNow();
            foreach (var c in m_components.ToArray())
                if (c is not Transform) c.DestroyComponent(wasActive);
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            m_transform.MarkDestroyed();
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        [NoClone] internal GameObject m_gameObject;

        public GameObject gameObject { get { ThrowIfDestroyed(); return m_gameObject; } }
        public Transform transform { get { ThrowIfDestroyed(); return m_gameObject.m_transform; } }
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => gameObject.GetComponentInParent(type, includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            DestroyComponent(m_gameObject != null && m_gameObject.activeInHierarchy);
        }

        internal void DestroyComponent(bool wasActive)
        {
            if (m_destroyed) return;
            Lifecycle.Destroying(this, wasActive);
            m_gameObject?.m_components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && !m_destroyed && m_gameObject.activeInHierarchy && this is MonoBehaviour mb)
                {
                    if (value) Lifecycle.Enable(mb);
                    else Lifecycle.Disable(mb);
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NoClone] internal bool m_awoken, m_started, m_onEnableSent;

        public MonoBehaviour() { Lifecycle.Behaviours.Add(this); }

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Invokes.Add(this, methodName, time, repeatRate);
        public void CancelInvoke() => Invokes.Cancel(this, null);
        public void CancelInvoke(string methodName) => Invokes.Cancel(this, methodName);

    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Send(so, "Awake");
            Lifecycle.Send(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live(FindObjectsSortMode.InstanceID).OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live(FindObjectsSortMode.InstanceID).Where(type.IsInstanceOfType).ToArray();
    }

    public partial class Transform : Component, IEnumerable
    {
        [NoClone] internal Transform m_parent;
        [NoClone] internal readonly List<Transform> m_children = new();
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal void MarkDestroyed() => base.DestroyNow();

        /// <summary>Adding a RectTransform replaces the plain Transform (placement, parent and children stay).</summary>
        internal RectTransform BecomeRect()
        {
            var go = m_gameObject;
            var rect = new RectTransform { m_gameObject = go, m_localPosition = m_localPosition, m_localRotation = m_localRotation, m_localScale = m_localScale, m_parent = m_parent };
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = rect;
            foreach (var c in m_children) { c.m_parent = rect; rect.m_children.Add(c); }
            m_children.Clear();
            m_parent = null;
            go.m_components[go.m_components.IndexOf(this)] = rect;
            go.m_transform = rect;
            base.DestroyNow();
            return rect;
        }
        internal override void DestroyNow() { }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            ThrowIfDestroyed();
            if (p == m_parent) return;
            for (var t = p; t != null; t = t.m_parent)
                if (t == this) return; // no cycles
            var go = m_gameObject;
            bool was = go.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                if (p == null) m_localScale = scale;
                else
                {
                    var ps = p.lossyScale;
                    m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                }
            }
            Lifecycle.ActivationChanged(go, was);
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform found = null;
                foreach (var c in t.m_children)
                    if (c.name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }

        // --- local and world placement ---
        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 lossyScale
        {
            get => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
            => m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale)
                                : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; t != null; t = t.m_parent)
                p = t.m_localRotation * Vector3.Scale(t.m_localScale, p) + t.m_localPosition;
            return p;
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }
    }


    /// <summary>The placement of a UI element (no layout runs).</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }
}
