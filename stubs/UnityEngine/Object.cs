// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject): components on game objects, a transform hierarchy, Instantiate
// copying a hierarchy with its serialized data, destroyed objects comparing equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Objects carry a running instance id and a destroyed flag that the equality and bool
    /// operators read, so a destroyed object tests as null. A game object keeps its components in
    /// one list whose first entry is the Transform added by its constructor, and each transform's
    /// child list forms the hierarchy that lookups, activation and destruction walk. Destroy hands
    /// the object to EngineLoop with a due time, while DestroyNow tears a hierarchy down children
    /// first, letting every component run OnDestroying before any of them is flagged. Instantiate
    /// goes through Cloner in two passes: CopyStructure builds every copy and records
    /// original-to-copy pairs, then CopyFields copies serialized fields through that map, so
    /// references inside the copied hierarchy land on the copies.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextInstanceId = 1;
        private readonly int m_instanceId = s_nextInstanceId++;
        internal bool m_destroyed;
        private string m_name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;

        private static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, position, rotation, null);

        /// <summary>Destroys at the end of the frame in which <paramref name="t"/> seconds have passed.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj) || RefusedAsset(obj)) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }

        /// <summary>An asset is destroyed only by DestroyImmediate with allowDestroyingAssets.</summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!allowDestroyingAssets && RefusedAsset(obj)) return;
            DestroyNow(obj);
        }

        private static bool RefusedAsset(Object obj)
        {
            if (!EngineLoop.IsAsset(obj)) return false;
            Debug.LogError("Destroying assets is not permitted to avoid data loss: " + obj);
            return true;
        }
        /// <summary>
        /// This stub does nothing, whereas Unity keeps the target's root game object alive when a
        /// new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                // Destroying a Transform here destroys its whole game object, whereas Unity
                // refuses to destroy a Transform and logs an error asking for the game object to
                // be destroyed instead.
                case Transform tr: DestroyNow(tr.gameObject); break;
                case Component c:
                    c.OnDestroying();
                    c.m_destroyed = true;
                    c.gameObject?.m_components.Remove(c);
                    break;
                default: obj.m_destroyed = true; break;
            }
        }

        /// <summary>Active objects only, as in Unity (prefabs and inactive objects are left out).</summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.AllObjects().OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy ?? true).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub, whereas Unity also calls Awake and OnEnable on
        /// the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_registered, m_spawnReported;
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            var tr = new Transform();
            tr.m_gameObject = this;
            m_components.Add(tr);
            if (register) EngineLoop.Register(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => !m_destroyed && m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            // Deactivating here only clears the flag, whereas Unity sends OnDisable to the enabled
            // behaviours that leave the active hierarchy.
            m_active = value;
            if (value && activeInHierarchy) EngineLoop.WakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T && !c.m_destroyed);
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type && !c.m_destroyed);
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.m_active) return;
            list.AddRange(go.m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (var child in go.transform.m_children.ToList()) Collect(child.gameObject, list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public bool CompareTag(string t) => tag == t;

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            foreach (var child in transform.m_children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (var c in m_components.ToList()) c.OnDestroying();
            foreach (var c in m_components) c.m_destroyed = true;
            transform.parent?.m_children.Remove(transform);
            m_destroyed = true;
            EngineLoop.Unregister(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        internal virtual void OnDestroying() { }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                // Disabling here only clears the flag, whereas Unity sends OnDisable to a
                // behaviour that is disabled while its object is active.
                m_enabled = value;
                if (value && gameObject != null && gameObject.activeInHierarchy) EngineLoop.Wake(this);
            }
        }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started;
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_coroutines.Where(c => c.m_root == routine).ToList()) StopCoroutine(co);
        }
        public void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToList()) StopCoroutine(co);
        }

        internal override void OnDestroying()
        {
            if (m_awoken) EngineLoop.SendMessage(this, "OnDestroy");
            StopAllCoroutines();
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition);
            set
            {
                if (m_parent == null) { localPosition = value; return; }
                var s = m_parent.lossyScale;
                var p = Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
                localPosition = new Vector3(s.x == 0 ? 0 : p.x / s.x, s.y == 0 ? 0 : p.y / s.y, s.z == 0 ? 0 : p.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (gameObject.activeInHierarchy) EngineLoop.WakeHierarchy(gameObject);
        }

    }

    /// <summary>
    /// Instantiate: copies a game object with its children and components, points references inside the
    /// copied hierarchy at the copies, and deep-copies plain serializable objects.
    /// </summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly object Skip = new object();

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Create(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var pairs = new List<(Component, Component)>();
            var dst = CopyStructure(srcGo, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            dst.name = srcGo.name + "(Clone)";
            var tr = dst.transform;
            if (parent != null) { tr.m_parent = parent; parent.m_children.Add(tr); }
            if (position.HasValue) tr.position = position.Value; else tr.position = srcGo.transform.position;
            if (rotation.HasValue) tr.rotation = rotation.Value; else tr.rotation = srcGo.transform.rotation;
            EngineLoop.RegisterHierarchy(dst);
            if (dst.activeInHierarchy) EngineLoop.WakeHierarchy(dst);
            return original is GameObject ? (Object)dst : (Object)map[original];
        }

        private static GameObject CopyStructure(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name, false) { m_active = src.m_active, tag = src.tag, layer = src.layer };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Create(c.GetType());
                copy.m_gameObject = dst;
                dst.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.m_children)
            {
                var cd = CopyStructure(child.gameObject, map, pairs);
                cd.transform.m_parent = dst.transform;
                dst.transform.m_children.Add(cd.transform);
            }
            return dst;
        }

        private static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        private static FieldInfo[] Fields(Type t)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                // Private fields without SerializeField are copied here too, whereas Unity
                // serializes, and so Instantiate copies, only public fields and fields marked
                // SerializeField. Readonly, static and NonSerialized fields are left out in both.
                for (var cur = t; cur != null && cur != typeof(object) && cur != typeof(Object) && cur != typeof(Component) && cur != typeof(MonoBehaviour) && cur != typeof(Transform); cur = cur.BaseType)
                    list.AddRange(cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(fi => !fi.IsNotSerialized && !fi.IsInitOnly));
                return s_fields[t] = list.ToArray();
            }
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = CopyValue(f.GetValue(src), map);
                if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
            }
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            var t = v.GetType();
            if (v is Object || t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++)
                {
                    var e = CopyValue(arr.GetValue(i), map);
                    copy.SetValue(ReferenceEquals(e, Skip) ? arr.GetValue(i) : e, i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (var e in (IList)v)
                {
                    var c = CopyValue(e, map);
                    list.Add(ReferenceEquals(c, Skip) ? e : c);
                }
                return list;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t))
            {
                var copy = Create(t);
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            return Skip;
        }
    }

    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
