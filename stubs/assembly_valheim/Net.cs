// Stand-in for Valheim's network layer (ZDOID, ZDO, ZDOMan, ZNet, ZNetPeer, ZNetView, ZNetScene,
// ZRoutedRpc, ZSyncTransform, ZSyncAnimation) with one peer: the local peer owns every ZDO, and a
// routed RPC sent to everybody (0L) runs locally.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs the network on one local peer. ZDOMan creates each ZDO owned by that peer, and ZNetView
/// takes a ZDO handed over by CreateObject or makes its own in Awake, then lists itself in
/// ZNetScene. A view removed through ZNetScene.Destroy drops its ZDO in OnDestroy, so the next
/// RemoveObjects pass no longer sees it.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID o && this == o;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var v) && v is T t ? t : defaultValue;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, ZDOID value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    /// <summary>How many times a ZDO was sent ahead of the normal schedule (one peer: nothing to send to).</summary>
    public int m_forceSent;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++) };
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void ForceSendZDO(ZDOID id) { if (m_objectsByID.ContainsKey(id)) m_forceSent++; }
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid = 1;
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    /// <summary>
    /// The uid is fixed at 1 in this stub, unlike the game, where each session gets its own id.
    /// Every ZDOID and every ownership check here rests on this value.
    /// </summary>
    public static long GetUID() => s_uid;
    /// <summary>
    /// Returns Unity's local Time.time in this stub, unlike the game, which keeps a network time
    /// synced from the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]);

    /// <summary>Everybody (0L) or this peer's uid runs the call here; no other peer exists.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        if (m_functions.TryGetValue(methodName, out var f)) f(ZNet.GetUID(), parameters);
        else Debug.LogWarning("ZRoutedRpc: no handler for " + methodName);
    }

}

public class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public bool m_persistent;
    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] internal bool m_destroyRequested;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance?.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID()); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    /// <summary>A view destroyed through ZNetScene takes its ZDO along (if it owns it); one destroyed directly stays listed in the scene.</summary>
    private void OnDestroy()
    {
        if (m_destroyRequested && m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsValid())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        RemoveObjects(new List<ZDO>(), new List<ZDO>());
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view.gameObject : null;
    }

    /// <summary>Builds the object a ZDO stands for, handing the ZDO to the new ZNetView.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        var go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        return go;
    }

    /// <summary>Destroys the objects whose ZDO is gone; a view destroyed behind the scene's back makes it throw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var kv in m_instances.ToList())
        {
            // Unity throws on a destroyed component; the game reaches it here when a view was destroyed directly.
            if (kv.Value == null) throw new NullReferenceException("ZNetView of " + kv.Key.m_uid + " was destroyed");
            if (kv.Value.GetZDO().IsValid()) continue;
            m_instances.Remove(kv.Key);
            UnityEngine.Object.Destroy(kv.Value.gameObject);
        }
    }

    /// <summary>Destroys the object at the end of the frame; its ZDO goes with it, so code running this frame still reads it.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        if (view != null) view.m_destroyRequested = true;
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Only the owner removes the ZDO from the world; another peer drops its own copy alone.</summary>
    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
        if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
    }
}

/// <summary>
/// Empty in this stub, unlike the game's, which carries position, rotation and velocity through the
/// ZDO. Here ZNetView.LateUpdate copies position and rotation instead.
/// </summary>
public class ZSyncTransform : MonoBehaviour { }

public class ZSyncAnimation : MonoBehaviour
{
    [NonSerialized] private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>(true);
        m_animator?.SetTrigger(name);
    }

    [NonSerialized] private float m_speed = 1f;

    /// <summary>The speed the game sets; animation speed handlers work from it.</summary>
    public void SetSpeed(float speed)
    {
        m_speed = speed;
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>(true);
        if (m_animator != null) m_animator.speed = speed;
    }

    public float GetSpeed() => m_speed;
}
