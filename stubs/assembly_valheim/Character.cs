// Stand-in for Valheim's creatures (Character, Humanoid, Player, BaseAI, MonsterAI, CharacterDrop,
// EnemyHud). Damage goes Damage → RPC_Damage on the owner → BlockAttack while blocking → ApplyDamage →
// the status effect named by m_statusEffectHash → health → OnDeath at zero. Movement is a flat walk
// over the ground height with gravity; flying creatures hover.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Creature state lives in the network object's ZDO under the keys level, max_health, health and
/// dead, and readers fall back to defaults until a value is stored: health falls back to max
/// health, and max health falls back to the prefab health. Awake stores max health as prefab health
/// times level when none is stored yet, and SetMaxHealth lowers current health to fit under a new
/// maximum. Characters and players join static lists in Awake and leave them in OnDestroy. Each
/// fixed step updates status effects, counts down the one-second timer set by Stagger and moves the
/// creature, and Humanoid also advances its current attack there. A humanoid that is not a player
/// and is owned here gets copies of its default items and its first random weapon at Start. It then
/// equips the first of these whose primary attack type is not None.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public string m_bossEvent = "";
    public bool m_flying;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_runSpeed = 4f, m_speed = 2f, m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f, m_flyFastSpeed = 12f;
    public float m_turnSpeed = 300f, m_swimTurnSpeed = 100f, m_flyTurnSpeed = 12f;
    public float m_acceleration = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();

    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;

    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] private ZSyncAnimation m_zanim;
    [NonSerialized] protected Rigidbody m_body;
    [NonSerialized] protected CapsuleCollider m_collider;
    [NonSerialized] protected BaseAI m_baseAI;
    [NonSerialized] protected SEMan m_seman;
    [NonSerialized] protected Vector3 m_moveDir;
    [NonSerialized] protected bool m_running;
    [NonSerialized] private float m_staggerTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview.GetZDO().GetFloat("max_health", 0f) <= 0f) SetupMaxHealth();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.IsValid()) return;
        m_seman.Update(fixedDeltaTime);
        if (m_staggerTimer > 0f) m_staggerTimer -= fixedDeltaTime;
        UpdateMotion(fixedDeltaTime);
    }

    /// <summary>Walks along m_moveDir, falls under gravity until it stands on the ground, or hovers when flying.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        var pos = transform.position;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
        var vel = m_body != null ? m_body.velocity : Vector3.zero;
        if (m_moveDir.sqrMagnitude > 0.001f && m_staggerTimer <= 0f)
        {
            float speed = (m_flying ? m_flySlowSpeed : (m_running ? m_runSpeed : m_walkSpeed)) * Mathf.Max(0f, 1f + m_seman.GetSpeedModifier());
            pos += m_moveDir.normalized * speed * dt;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(new Vector3(m_moveDir.x, 0f, m_moveDir.z)), m_turnSpeed * dt);
        }
        pos += vel * dt;
        if (!m_flying)
        {
            if (pos.y > ground + 0.01f || vel.y > 0f) vel += Vector3.down * 20f * dt;
            if (pos.y <= ground)
            {
                // On the ground a push slides out under friction.
                pos.y = ground;
                vel = new Vector3(vel.x, 0f, vel.z) * Mathf.Max(0f, 1f - 8f * dt);
            }
        }
        else
        {
            vel = Vector3.zero;
        }
        if (m_body != null) m_body.velocity = vel;
        transform.position = pos;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("dead", false);
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool InDodge() => false;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => ZoneSystem.instance != null && transform.position.y <= ZoneSystem.instance.GetGroundHeight(transform.position) + 0.05f;
    public bool IsRunning() => m_running && m_moveDir.sqrMagnitude > 0.001f;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public float GetRadius() => m_collider != null ? m_collider.radius * transform.lossyScale.x : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height * transform.lossyScale.y : 2f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public int GetLevel() => m_nview.GetZDO().GetInt("level", 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
    }

    /// <summary>Each level above the first adds the prefab health once more.</summary>
    private void SetupMaxHealth()
    {
        SetMaxHealth(m_health * GetLevel());
    }

    public float GetMaxHealth() => m_nview.GetZDO().GetFloat("max_health", m_health);
    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>An untouched creature is at full health.</summary>
    public float GetHealth() => m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(GetHealth() + hp);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        m_zanim?.SetTrigger("stagger");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ForceJump(Vector3 force, bool effects = true)
    {
        if (m_body == null) return;
        m_body.velocity = force;
        transform.position += Vector3.up * 0.05f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // A hit on a creature owned by another peer is dropped here, whereas the game sends the
        // damage RPC to the owning peer.
        if (m_nview == null || !m_nview.IsValid()) return;
        // One peer: the owner is here, so the RPC runs at once.
        if (IsOwner()) RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && IsBlocking() && this is Humanoid humanoid) humanoid.BlockAttack(hit, attacker);
        hit.ApplyResistance(m_damageModifiers, out var mod);
        if (hit.m_pushForce > 0f && m_body != null && !m_boss)
        {
            var push = hit.m_dir;
            push.y = 0f;
            m_body.velocity += push.normalized * hit.m_pushForce * 0.5f;
        }
        if (hit.m_staggerMultiplier > 0f && hit.GetTotalStaggerDamage() * hit.m_staggerMultiplier >= GetMaxHealth() * 0.4f) Stagger(hit.m_dir);
        // Fire and poison do their damage over time, as burning and poison effects.
        float fire = hit.m_damage.m_fire, poison = hit.m_damage.m_poison;
        hit.m_damage.m_fire = 0f;
        hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        AddDamageOverTime("Burning", fire);
        AddDamageOverTime("Poison", poison);
    }

    private void AddDamageOverTime(string effect, float damage)
    {
        if (damage <= 0f || IsDead()) return;
        int hash = effect.GetStableHashCode();
        bool had = m_seman.HaveStatusEffect(hash);
        if (m_seman.AddStatusEffect(hash) is SE_Burning dot && !dot.AddFireDamage(damage) && !had) m_seman.RemoveStatusEffect(hash, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected internal virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        float health = GetHealth() - total;
        SetHealth(health);
        Debug.Log($"[Game] {name} took {total:0.#} damage ({hit.m_damage}) — health {Mathf.Max(health, 0f):0.#}/{GetMaxHealth():0.#}");
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (triggerEffects && total > 0f) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set("dead", true);
        Debug.Log("[Game] " + name + " died");
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (IsPlayer()) return;
        GetComponent<CharacterDrop>()?.DropItems();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public float m_blockPower = 30f;

    [NonSerialized] protected Inventory m_inventory = new Inventory();
    [NonSerialized] internal Attack m_currentAttack;
    [NonSerialized] private ItemDrop.ItemData m_rightItem;
    [NonSerialized] private bool m_defaultItemsGiven;

    protected virtual void Start()
    {
        if (!IsPlayer() && !m_defaultItemsGiven && IsOwner()) GiveDefaultItems();
    }

    /// <summary>Puts a copy of every default item into the inventory and takes the first weapon in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void GiveDefaultItems()
    {
        m_defaultItemsGiven = true;
        foreach (var prefab in m_defaultItems.Concat(m_randomWeapon.Take(1)))
        {
            if (prefab == null) continue;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
        }
        var weapon = m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_attack != null && i.m_shared.m_attack.m_attackType != Attack.AttackType.None);
        if (weapon != null) EquipItem(weapon);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_rightItem == item;
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item) return;
        item.m_equipped = false;
        m_rightItem = null;
    }

    public override bool InAttack() => m_currentAttack != null;
    /// <summary>The player's controls keep "IsBlocking" in its ZDO while the block button is held.</summary>
    public override bool IsBlocking() => m_nview.GetZDO().GetBool("IsBlocking", false) && !InAttack();

    /// <summary>Starts the current weapon's attack (the secondary one when asked).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var proto = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (proto == null) return false;
        var attack = proto.Clone();
        if (!attack.Start(this, m_body, GetComponent<ZSyncAnimation>(), weapon, target)) return false;
        m_currentAttack = attack;
        return true;
    }

    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        m_currentAttack?.Update(fixedDeltaTime);
    }

    /// <summary>A block facing the attacker takes up to m_blockPower of the blockable damage; a clean block also stops the hit's status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking()) return false;
        if (attacker != null)
        {
            var toAttacker = attacker.transform.position - transform.position;
            toAttacker.y = 0f;
            if (toAttacker.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, toAttacker) > 90f) return false;
        }
        float blockable = hit.GetTotalBlockableDamage();
        hit.BlockDamage(m_blockPower);
        if (blockable <= m_blockPower) hit.m_statusEffectHash = 0;
        Debug.Log($"[Game] {name} blocked {Mathf.Min(blockable, m_blockPower):0.#} damage");
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerId = 1000;

    public string m_playerName = "Player";
    public float m_maxCarryWeight = 300f;
    [NonSerialized] private long m_playerID;
    [NonSerialized] internal bool m_dodgeInvincible;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = s_nextPlayerId++;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        // The encumbered status follows IsEncumbered, as the game checks it every frame.
        if (IsDead()) return;
        bool have = m_seman.HaveStatusEffect(SEMan.s_statusEffectEncumbered);
        if (IsEncumbered()) { if (!have) m_seman.AddStatusEffect(SEMan.s_statusEffectEncumbered); }
        else if (have) m_seman.RemoveStatusEffect(SEMan.s_statusEffectEncumbered);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsDodgeInvincible() => m_dodgeInvincible;
    public override bool InDodge() => m_dodgeInvincible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        base.OnDeath();
        m_seman.RemoveAllStatusEffects();
    }
}

public class BaseAI : MonoBehaviour
{
    [NonSerialized] protected Character m_character;
    [NonSerialized] protected bool m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
}

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval;
    [NonSerialized] private Character m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
    }

    public Character GetTargetCreature() => m_targetCreature;

    private void SetTarget(Character attacker)
    {
        if (attacker == null || attacker.IsDead()) return;
        m_targetCreature = attacker;
        m_alerted = true;
    }

    /// <summary>Turns to the target and starts the weapon's attack.</summary>
    private bool DoAttack(Character target, bool isFriend)
    {
        if (!(m_character is Humanoid humanoid)) return false;
        if (target != null)
        {
            var d = target.transform.position - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
        }
        return humanoid.StartAttack(target, false);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    internal void DropItems()
    {
        foreach (var d in m_drops)
            if (d.m_prefab != null && UnityEngine.Random.value <= d.m_chance)
                Debug.Log("[Game] " + name + " dropped " + d.m_prefab.name);
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public class HudData { public Character m_character; public float m_hoverTimer; }
    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() => instance = this;

    private void ShowHud(Character c, bool isMount)
    {
        if (c == null || m_huds.ContainsKey(c)) return;
        m_huds[c] = new HudData { m_character = c };
    }

    private void LateUpdate()
    {
        foreach (var c in m_huds.Keys.ToList())
            if (c == null || c.IsDead()) m_huds.Remove(c);
    }
}
