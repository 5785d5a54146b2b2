// Stand-in for Valheim's status effects (StatusEffect, SE_Stats, SEMan) and item database (ObjectDB):
// effects are found by the stable hash of their name, run for m_ttl seconds, and show their messages to
// the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// SEMan holds a character's running effects, each a copy of an entry in ObjectDB's list, matched
/// by NameHash. AddStatusEffect calls Setup once and returns the running copy on a repeat add.
/// Update advances every effect by dt, then removes any whose IsDone is true, calling Stop unless
/// the removal is quiet. The name hash is cached after its first call, but a hash of 0 is
/// recomputed on every call because 0 marks it as not yet cached.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    private int m_nameHash;

    [NonSerialized] protected Character m_character;
    [NonSerialized] protected float m_time;
    [NonSerialized] private float m_msgTimer;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
        m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        if (m_repeatInterval > 0f && !string.IsNullOrEmpty(m_repeatMessage))
        {
            m_msgTimer += dt;
            if (m_msgTimer > m_repeatInterval)
            {
                m_msgTimer = 0f;
                m_character.Message(m_repeatMessageType, m_repeatMessage);
            }
        }
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;

    public virtual void Stop()
    {
        if (m_character == null) return;
        if (!string.IsNullOrEmpty(m_stopMessage)) m_character.Message(m_stopMessageType, m_stopMessage);
        m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }
}

public class SE_Stats : StatusEffect
{
    /// <summary>Added to the movement speed factor: -0.2 walks at 80%.</summary>
    public float m_speedModifier;
}

/// <summary>Fire (or poison) damage dealt over the effect's time, one tick every m_damageInterval.</summary>
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public bool m_poison;
    [NonSerialized] private float m_damageLeft, m_damagePerTick, m_timer;

    /// <summary>Adds damage to burn; a hit too small to make a tick of 0.2 does not start burning.</summary>
    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        float perTick = damage / ticks;
        if (perTick < 0.2f && m_damageLeft <= 0f) return false;
        m_damageLeft += damage;
        m_damagePerTick = Mathf.Max(m_damagePerTick, perTick);
        ResetTime();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f) return;
        m_timer = 0f;
        float tick = Mathf.Min(m_damagePerTick, m_damageLeft);
        m_damageLeft -= tick;
        var hit = new HitData { m_hitType = m_poison ? HitData.HitType.Poisoned : HitData.HitType.Burning, m_point = m_character.GetCenterPoint() };
        if (m_poison) hit.m_damage.m_poison = tick; else hit.m_damage.m_fire = tick;
        m_character.ApplyDamage(hit, true, false);
    }

    public override bool IsDone() => base.IsDone() || (m_damageLeft <= 0f && m_time > m_damageInterval);
}

public class SEMan
{
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(se => se.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    /// <summary>Adds a copy of the database's effect with that name hash (or restarts the one already running).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        if (nameHash == 0 || m_character.IsDead()) return null;
        var have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        var proto = ObjectDB.instance?.GetStatusEffect(nameHash);
        if (proto == null) return null;
        var se = UnityEngine.Object.Instantiate(proto);
        se.name = proto.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        Debug.Log("[Game] " + m_character.name + " gained status effect " + se.name);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        if (!quiet) se.Stop();
        Debug.Log("[Game] " + m_character.name + " lost status effect " + se.name);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (var se in m_statusEffects.ToList()) RemoveStatusEffect(se.NameHash(), quiet);
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash());
        }
    }

    public float GetSpeedModifier() => m_statusEffects.OfType<SE_Stats>().Sum(s => s.m_speedModifier);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes the other database's items and effects, as the game does when it loads its full database.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList();
        m_StatusEffects = other.m_StatusEffects.ToList();
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}
