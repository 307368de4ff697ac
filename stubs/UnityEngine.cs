// Stands in for Unity's assembly UnityEngine.CoreModule (objects, components, messages, time, settings),
// because Unity can't be had here. Messages are sent as Unity sends them, by frames that the host advances
// with StandInHost.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// GameObjects register in a static list that StandInHost.Step walks each frame. Activation and
    /// enabled changes run through SyncTree and SyncState, which send Awake, OnEnable and OnDisable
    /// by reflection through StandInHost.Call. Instantiate copies a whole tree memberwise and then
    /// re-points the copied references.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class SpaceAttribute : PropertyAttribute
    {
        public readonly float height;
        public SpaceAttribute(float height) { this.height = height; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }

    /// <summary>AddComponent adds the named components first when the object lacks them.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class SelectionBaseAttribute : Attribute { }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    [Flags]
    public enum HideFlags { HideInHierarchy = 1, NotEditable = 8, HideAndDontSave = 61 }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null and converts to false.
    /// </summary>
    public class Object
    {
        private static int s_NextId;
        private int m_InstanceID = ++s_NextId;
        private string m_Name = "";
        internal bool m_Destroyed;

        public string name { get => GetName(); set => SetName(value); }
        public HideFlags hideFlags { get; set; }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        internal static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => m_InstanceID;

        /// <summary>Destroys at once (Unity waits for the end of the frame); null or destroyed objects are ignored.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyCore();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        internal virtual void DestroyCore() => m_Destroyed = true;

        /// <summary>The shallow copy that Instantiate makes of anything that is neither a GameObject nor a component.</summary>
        internal virtual Object CloneAsset() => (Object)MemberwiseClone();

        internal Object CloneFresh()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = ++s_NextId;
            c.m_Destroyed = false;
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);

        /// <summary>
        /// Deep-clones a GameObject (or a component's GameObject) with its components and children; fields of the
        /// clones that point into the original tree are re-pointed to the clone tree.
        /// </summary>
        private static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var copy = original.CloneAsset();
                copy.m_InstanceID = ++s_NextId;
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) c.Repoint(map);

            Transform from = source.transform, to = clone.transform;
            if (position.HasValue)
            {
                to.SetParentCore(parent);
                to.position = position.Value;
                to.rotation = rotation.Value;
            }
            else if (parent != null && !worldSpace)
            {
                to.SetParentCore(parent);
            }
            else
            {
                to.m_LocalPosition = from.position;
                to.m_LocalRotation = from.rotation;
                to.m_LocalScale = from.lossyScale;
                to.SetParent(parent, true);
            }

            clone.SyncTree();
            return map[original];
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject made; destroyed ones are dropped at the next Compact.</summary>
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal static List<GameObject> Compact() { s_All.RemoveAll(g => g.m_Destroyed); return s_All; }
        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        internal bool m_IsAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_GameObject = this };
            m_Components.Add(transform);
            s_All.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here, whereas Unity's layer setter rejects values outside 0 to 31 with
        /// an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, and CompareTag with a tag that is not defined simply gives
        /// false, unlike Unity, which reports an undefined tag as an error.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>False for prefabs made with StandInHost.CreatePrefab and everything under them.</summary>
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (transform.m_Parent is null ? !m_IsAsset : transform.m_Parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            SyncTree();
        }

        /// <summary>Sends Awake/OnEnable/OnDisable to every component below here whose state changed.</summary>
        internal void SyncTree()
        {
            foreach (var c in m_Components.ToArray()) c.SyncState();
            foreach (var child in transform.m_Children.ToArray()) child.gameObject.SyncTree();
        }

        /// <summary>Calls the method of that name on every MonoBehaviour of this (active) object.</summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (var c in m_Components.ToArray())
                    if (c is MonoBehaviour b && !b.m_Destroyed) received |= StandInHost.Call(b, methodName, value, true, out _);
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && !r.m_Type0.IsAbstract && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.SyncState();
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        /// <summary>This object's components and, depth first, its children's; inactive children only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            list.AddRange(GetComponents<T>());
            foreach (var child in transform.m_Children)
                if (includeInactive || child.gameObject.m_ActiveSelf) child.gameObject.Collect(list, includeInactive);
        }

        internal override void DestroyCore()
        {
            foreach (var child in transform.m_Children.ToArray()) child.gameObject.DestroyCore();
            for (int i = m_Components.Count - 1; i >= 0; i--) m_Components[i].DestroyComponent();
            transform.m_Parent?.m_Children.Remove(transform);
            transform.m_Parent = null;
            m_Components.Clear();
            base.DestroyCore();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var g = new GameObject(name) { m_ActiveSelf = m_ActiveSelf, layer = layer, tag = tag, hideFlags = hideFlags };
            map[this] = g;
            map[transform] = g.transform;
            g.transform.m_LocalPosition = transform.m_LocalPosition;
            g.transform.m_LocalRotation = transform.m_LocalRotation;
            g.transform.m_LocalScale = transform.m_LocalScale;
            foreach (var c in m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                // A memberwise copy carries every field into the clone, private and non-serialized
                // ones included, whereas Unity's Instantiate copies only serialized fields.
                // ResetClone then resets just the lifecycle flags, or a particle system's list and
                // play state.
                var copy = (Component)c.CloneFresh();
                copy.m_GameObject = g;
                copy.ResetClone();
                g.m_Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in transform.m_Children)
            {
                var t = child.gameObject.CloneTree(map).transform;
                t.m_Parent = g.transform;
                g.transform.m_Children.Add(t);
            }
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        internal override string GetName() => m_GameObject?.name ?? base.GetName();
        internal override void SetName(string value) { if (m_GameObject is null) base.SetName(value); else m_GameObject.name = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Called whenever the object's activity or the component's enabled state may have changed.</summary>
        internal virtual void SyncState() { }

        /// <summary>Clears a fresh memberwise clone's own state (lists, flags) before it joins its new object.</summary>
        internal virtual void ResetClone() { }

        internal virtual void DestroyComponent() => m_Destroyed = true;

        internal override void DestroyCore()
        {
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            DestroyComponent();
            m_GameObject.m_Components.Remove(this);
        }

        /// <summary>Points fields (and arrays/lists of objects) that reference the original tree at its clone.</summary>
        internal void Repoint(Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                // Only fields that hold an Object directly, Object arrays and generic lists of
                // Objects are copied and re-pointed. Any other array or list, and any Object
                // referenced inside a nested serializable class, stays shared with the original
                // and keeps pointing into the original tree, unlike Unity, which gives the clone
                // its own copies.
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(this);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out var n)) f.SetValue(this, n);
                    }
                    else if (value is Object[] array)
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy[i] is not null && map.TryGetValue(copy[i], out var n)) copy[i] = n;
                        f.SetValue(this, copy);
                    }
                    else if (value is IList list && f.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var item in list) copy.Add(item is Object io && map.TryGetValue(io, out var n) ? n : item);
                        f.SetValue(this, copy);
                    }
                }
            }
        }
    }

    public class Transform : Component
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Transform parent => m_Parent;
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_Parent is null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = m_Parent is null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>World scale, ignoring the skew that rotated, non-uniformly scaled parents give.</summary>
        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!worldPositionStays)
            {
                SetParentCore(parent);
            }
            else
            {
                Vector3 p = position, s = lossyScale;
                var r = rotation;
                SetParentCore(parent);
                position = p;
                rotation = r;
                var ps = parent is null ? Vector3.one : parent.lossyScale;
                m_LocalScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            gameObject.SyncTree();
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal void SetParentCore(Transform parent)
        {
            for (var t = parent; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot be parented to itself or to one of its children.");
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                SyncState();
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>A running coroutine; yield it to wait until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal bool m_Done;
        internal int m_ReadyFrame;
        internal float m_ReadyTime;
        internal Coroutine m_WaitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Routine = routine; }

        /// <summary>Runs the routine to its next yield and records what it waits for.</summary>
        internal void Advance()
        {
            try
            {
                if (!m_Routine.MoveNext()) { m_Done = true; return; }
            }
            catch (Exception e)
            {
                m_Done = true;
                Debug.LogException(e);
                return;
            }
            m_ReadyFrame = Time.frameCount + 1;
            m_ReadyTime = 0f;
            m_WaitingOn = null;
            switch (m_Routine.Current)
            {
                case WaitForSeconds w: m_ReadyTime = Time.time + w.m_Seconds; break;
                case Coroutine c: m_WaitingOn = c; break;
                case IEnumerator e: m_WaitingOn = m_Owner.StartCoroutine(e); break;
            }
        }

        internal bool Ready => Time.frameCount >= m_ReadyFrame && Time.time >= m_ReadyTime && (m_WaitingOn == null || m_WaitingOn.m_Done);
    }

    /// <summary>
    /// Receives Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy, found by name on its class.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_OnEnabled, m_Started;

        internal override void ResetClone() { m_Awoken = m_OnEnabled = m_Started = false; }

        internal override void SyncState()
        {
            if (m_Destroyed) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                StandInHost.Send(this, "Awake");
                if (m_Destroyed) return;
            }
            bool wanted = active && enabled;
            if (wanted && !m_OnEnabled)
            {
                m_OnEnabled = true;
                StandInHost.Send(this, "OnEnable");
            }
            else if (!wanted && m_OnEnabled)
            {
                m_OnEnabled = false;
                StandInHost.Send(this, "OnDisable");
            }
            if (!gameObject.activeInHierarchy) StopAllCoroutines();
        }

        internal override void DestroyComponent()
        {
            if (m_OnEnabled)
            {
                m_OnEnabled = false;
                StandInHost.Send(this, "OnDisable");
            }
            if (m_Awoken) StandInHost.Send(this, "OnDestroy");
            StopAllCoroutines();
            CancelInvoke();
            base.DestroyComponent();
        }

        /// <summary>Runs the routine at once up to its first yield; later steps run in StandInHost.Step.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            StandInHost.s_Coroutines.Add(c);
            c.Advance();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in StandInHost.s_Coroutines)
                if (ReferenceEquals(c.m_Owner, this)) c.m_Done = true;
        }

        public void Invoke(string methodName, float time) => StandInHost.s_Invokes.Add(new StandInHost.Invocation(this, methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StandInHost.s_Invokes.Add(new StandInHost.Invocation(this, methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => StandInHost.s_Invokes.RemoveAll(i => ReferenceEquals(i.owner, this));
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The object is only constructed here, whereas Unity also sends a newly created
        /// ScriptableObject Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    /// <summary>
    /// Stand-in only: the host's handle on the engine loop. Step advances one frame as Unity would run it.
    /// </summary>
    public static class StandInHost
    {
        internal readonly struct Invocation
        {
            public readonly MonoBehaviour owner;
            public readonly string method;
            public readonly float time, repeatRate;
            public Invocation(MonoBehaviour owner, string method, float time, float repeatRate) { this.owner = owner; this.method = method; this.time = time; this.repeatRate = repeatRate; }
        }

        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> s_Invokes = new List<Invocation>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> s_Methods = new Dictionary<(Type, string, Type), MethodInfo>();

        /// <summary>What Application.isPlaying answers.</summary>
        public static bool IsPlaying { get; } = true;

        /// <summary>Every GameObject that has not been destroyed, scene objects and prefabs alike.</summary>
        public static IReadOnlyList<GameObject> GameObjects => GameObject.Compact();

        /// <summary>A GameObject that stands for a prefab asset: it and its children get no messages until instantiated.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name) { m_IsAsset = true };

        public static void SetLayerName(int layer, string name) => LayerMask.s_Names[layer] = name;

        public static void SetScreen(int width, int height, double refreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            Screen.s_RefreshRate = refreshRate;
        }

        /// <summary>
        /// Advances one frame: time, then Start (once, before the first Update), Update, due Invokes, due coroutines,
        /// LateUpdate, and the simulation of playing particle systems. Graphics.DrawnMeshes starts the frame empty.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Graphics.DrawnMeshes.Clear();

            var behaviours = new List<MonoBehaviour>();
            var particles = new List<ParticleSystem>();
            foreach (var go in GameObject.Compact().ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.m_Components)
                {
                    if (c is MonoBehaviour b && b.m_OnEnabled) behaviours.Add(b);
                    else if (c is ParticleSystem p) particles.Add(p);
                }
            }

            foreach (var b in behaviours)
            {
                if (b.m_Started || !b.m_OnEnabled || b.m_Destroyed) continue;
                b.m_Started = true;
                if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            SendToStarted(behaviours, "Update");

            foreach (var i in s_Invokes.ToArray())
            {
                if (i.time > Time.time || !s_Invokes.Remove(i)) continue;
                if (Object.IsNull(i.owner)) continue;
                if (i.repeatRate >= 0f) s_Invokes.Add(new Invocation(i.owner, i.method, i.time + Math.Max(i.repeatRate, 1e-5f), i.repeatRate));
                Send(i.owner, i.method);
            }

            foreach (var c in s_Coroutines.ToArray())
                if (!c.m_Done && c.Ready) c.Advance();
            s_Coroutines.RemoveAll(c => c.m_Done);

            SendToStarted(behaviours, "LateUpdate");
            foreach (var p in particles)
                if (!p.m_Destroyed && p.gameObject.activeInHierarchy) p.Advance(deltaTime);
        }

        /// <summary>Destroys every GameObject and forgets coroutines, invokes and drawn meshes; time restarts at 0.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.Compact().ToArray())
                if (go.transform.m_Parent is null) Object.Destroy(go);
            GameObject.Compact();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            Graphics.DrawnMeshes.Clear();
            Time.frameCount = 0;
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
        }

        private static void SendToStarted(List<MonoBehaviour> behaviours, string message)
        {
            foreach (var b in behaviours)
                if (b.m_Started && b.m_OnEnabled && !b.m_Destroyed) Send(b, message);
        }

        internal static object Send(MonoBehaviour target, string message)
        {
            Call(target, message, null, false, out var result);
            return result;
        }

        /// <summary>
        /// Calls the instance method of that name (any access) declared below MonoBehaviour: with the value when it
        /// takes one parameter that accepts it, else without arguments. False when the class has no such method.
        /// </summary>
        internal static bool Call(MonoBehaviour target, string message, object value, bool withValue, out object result)
        {
            result = null;
            var type = target.GetType();
            var argType = withValue ? value?.GetType() ?? typeof(object) : null;
            if (!s_Methods.TryGetValue((type, message, argType), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var ps = m.GetParameters();
                        if (m.Name != message || ps.Length > 1) continue;
                        if (ps.Length == 1 && (argType == null || !(ps[0].ParameterType.IsAssignableFrom(argType) || value == null && !ps[0].ParameterType.IsValueType))) continue;
                        if (method == null || ps.Length == 1) method = m;
                    }
                s_Methods[(type, message, argType)] = method;
            }
            if (method == null) return false;
            try
            {
                result = method.Invoke(target, method.GetParameters().Length == 1 ? new[] { value } : null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }
    }

    /// <summary>
    /// There is no timeScale here. deltaTime and time always move with their unscaled twins, by the
    /// amount the host passes to Step, and Reset sets all four back to 0.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying => StandInHost.IsPlaying;
        /// <summary>
        /// This is fixed at false whatever hosts the code, whereas Unity answers true while running
        /// inside its editor.
        /// </summary>
        public static bool isEditor => false;
        /// <summary>
        /// The value is only stored here, and each frame's length comes from the deltaTime the host
        /// passes to Step, whereas Unity uses this value to pace its frames.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public static class Screen
    {
        internal static double s_RefreshRate = 60.0;
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;

        public static Resolution currentResolution => new Resolution
        {
            width = width, height = height,
            refreshRateRatio = new RefreshRate { numerator = (uint)Math.Round(s_RefreshRate * 1000.0), denominator = 1000 }
        };
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    /// <summary>Kept in memory for the life of the process.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => s_Values[key] = value;
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public struct LayerMask
    {
        internal static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null };

        /// <summary>-1 for a name no layer has (StandInHost.SetLayerName names the user layers).</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_Names, layerName);
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>Cubic Hermite curve through its keys, clamped to the first and last key outside them.</summary>
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        /// <summary>
        /// The keys can only be written here, whereas Unity's keys property also returns a copy of
        /// the keys. Unity's key-editing methods, such as AddKey, are also absent.
        /// </summary>
        public Keyframe[] keys
        {
            set
            {
                m_Keys = (Keyframe[])(value ?? Array.Empty<Keyframe>()).Clone();
                Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt
                 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Blends linearly between its colour keys and, separately, its alpha keys; white and opaque by default.</summary>
    [Serializable]
    public class Gradient
    {
        /// <summary>
        /// No colorKeys, alphaKeys or SetKeys exist here, unlike Unity's Gradient, so every
        /// Gradient keeps these keys and Evaluate always gives opaque white.
        /// </summary>
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public Color Evaluate(float time)
        {
            var c = Blend(m_ColorKeys, time, k => k.time, k => k.color, Color.Lerp, Color.white);
            c.a = Blend(m_AlphaKeys, time, k => k.time, k => k.alpha, (a, b, t) => a + (b - a) * t, 1f);
            return c;
        }

        private static V Blend<T, V>(T[] keys, float time, Func<T, float> at, Func<T, V> value, Func<V, V, float, V> lerp, V empty)
        {
            if (keys.Length == 0) return empty;
            if (time <= at(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > at(keys[i])) continue;
                float span = at(keys[i]) - at(keys[i - 1]);
                return lerp(value(keys[i - 1]), value(keys[i]), span <= 0f ? 1f : (time - at(keys[i - 1])) / span);
            }
            return value(keys[keys.Length - 1]);
        }
    }
}
