// Stand-in for Valheim's combat classes (HitData, Attack, ItemDrop, Inventory, EffectList, Projectile,
// IProjectile, SpawnAbility, Aoe). Attacks go StartAttack → Attack.Start → the animation trigger →
// OnAttackTrigger → DoMeleeAttack, DoAreaAttack or projectile bursts → Stop. A projectile moves under
// its velocity and gravity and calls OnHit on the first character or the ground it reaches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, Impact, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, StatusEffect, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, PlayerHit, EnemyHit }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        internal float GetTotalBlockable() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public DamageTypes Clone() => this;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            void Add(string n, float v) { if (v != 0f) parts.Add(n + " " + v.ToString("0.#", CultureInfo.InvariantCulture)); }
            Add("damage", m_damage); Add("blunt", m_blunt); Add("slash", m_slash); Add("pierce", m_pierce);
            Add("chop", m_chop); Add("pickaxe", m_pickaxe); Add("fire", m_fire); Add("frost", m_frost);
            Add("lightning", m_lightning); Add("poison", m_poison); Add("spirit", m_spirit);
            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public HitType m_hitType;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockable();
    internal float GetTotalStaggerDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_lightning;
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>Takes the block's power off the blockable damage, spread over the damage types.</summary>
    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        float left = Mathf.Max(0f, total - damage) / total;
        m_damage.m_damage *= left; m_damage.m_blunt *= left; m_damage.m_slash *= left; m_damage.m_pierce *= left;
        m_damage.m_fire *= left; m_damage.m_frost *= left; m_damage.m_lightning *= left; m_damage.m_poison *= left; m_damage.m_spirit *= left;
    }

    /// <summary>
    /// The significantModifier output is always Normal in this stub, whatever modifiers were
    /// applied, while Valheim's HitData reports the modifier that mattered for the hit.
    /// </summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        m_damage.m_blunt *= Factor(modifiers.m_blunt);
        m_damage.m_slash *= Factor(modifiers.m_slash);
        m_damage.m_pierce *= Factor(modifiers.m_pierce);
        m_damage.m_chop *= Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= Factor(modifiers.m_pickaxe);
        m_damage.m_fire *= Factor(modifiers.m_fire);
        m_damage.m_frost *= Factor(modifiers.m_frost);
        m_damage.m_lightning *= Factor(modifiers.m_lightning);
        m_damage.m_poison *= Factor(modifiers.m_poison);
        m_damage.m_spirit *= Factor(modifiers.m_spirit);
    }

    private static float Factor(DamageModifier m)
    {
        switch (m)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir }
            public string m_name = "";
            public ItemType m_itemType = ItemType.OneHandedWeapon;
            public float m_weight = 1f;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 30f;
            public float m_blockPower = 10f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public StatusEffect m_attackStatusEffect;
        }

        public int m_stack = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// This stub always appends the item and returns true, with no check for free slots or
    /// stacking, while Valheim's Inventory can refuse an item when it has no room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); return true; }
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates every enabled effect at the position (attached to the parent where asked).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            list.Add(go);
        }
        return list.ToArray();
    }

}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackHitTime = 0.3f;
    public float m_attackDuration = 1f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public EffectList m_triggerEffect = new EffectList();

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private ZSyncAnimation m_zanim;
    [NonSerialized] private Character m_target;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_triggered;
    [NonSerialized] private bool m_projectileAttackStarted;
    [NonSerialized] private int m_projectileBurstsFired;
    [NonSerialized] private float m_projectileFireTimer;
    [NonSerialized] private bool m_attackDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_zanim = zanim;
        m_target = target;
        Debug.Log("[Game] " + character.name + " attacks: " + m_attackAnimation);
        zanim?.SetTrigger(m_attackAnimation);
        return true;
    }

    /// <summary>Runs the attack's timeline: the hit at m_attackHitTime, the bursts, and the end.</summary>
    internal void Update(float dt)
    {
        if (m_attackDone) return;
        // The attack follows its animation, so a faster animation reaches the hit sooner.
        Animator animator = m_character != null ? m_character.GetComponentInChildren<Animator>(true) : null;
        m_time += dt * (animator != null ? animator.speed : 1f);
        if (!m_triggered && m_time >= m_attackHitTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        UpdateProjectile(dt);
        bool burstsLeft = m_projectileAttackStarted && m_projectileBurstsFired < m_projectileBursts;
        if (m_triggered && !burstsLeft && m_time >= Mathf.Max(m_attackDuration, m_attackHitTime)) Stop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        if (m_character == null || m_character.IsDead()) return;
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                m_projectileAttackStarted = true;
                m_projectileFireTimer = 0f;
                break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateProjectile(float dt)
    {
        if (!m_projectileAttackStarted || m_projectileBurstsFired >= m_projectileBursts) return;
        m_projectileFireTimer -= dt;
        if (m_projectileFireTimer > 0f) return;
        m_projectileFireTimer = m_burstInterval;
        m_projectileBurstsFired++;
        FireProjectileBurst();
    }

    private HitData MakeHit(Character target, Vector3 point, Vector3 dir)
    {
        var hit = new HitData
        {
            m_damage = m_weapon != null ? m_weapon.GetDamage() : default,
            m_pushForce = (m_weapon?.m_shared.m_attackForce ?? 0f) * m_forceMultiplier,
            m_staggerMultiplier = m_staggerMultiplier,
            m_point = point,
            m_dir = dir,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        hit.m_damage.Modify(m_damageMultiplier);
        if (m_weapon?.m_shared.m_attackStatusEffect != null) hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect.NameHash();
        hit.SetAttacker(m_character);
        return hit;
    }

    private IEnumerable<Character> Targets() =>
        Character.GetAllCharacters().ToList().Where(c => c != null && c != m_character && !c.IsDead() && c.IsPlayer() != m_character.IsPlayer());

    /// <summary>Hits every opponent within m_attackRange inside the swing's angle in front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        var origin = m_character.transform.position;
        foreach (var c in Targets())
        {
            var d = c.transform.position - origin;
            d.y = 0f;
            if (d.magnitude > m_attackRange + c.GetRadius()) continue;
            if (d.sqrMagnitude > 0.01f && Vector3.Angle(m_character.transform.forward, d) > m_attackAngle * 0.5f) continue;
            c.Damage(MakeHit(c, c.GetCenterPoint(), d.normalized));
        }
    }

    /// <summary>Hits every opponent within the area's radius around the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        var origin = m_character.transform.position + m_character.transform.forward * m_attackRange;
        float radius = Mathf.Max(m_attackRayWidth, m_attackRange);
        foreach (var c in Targets())
        {
            var d = c.transform.position - m_character.transform.position;
            d.y = 0f;
            if (Vector3.Distance(c.transform.position, origin) > radius + c.GetRadius()) continue;
            c.Damage(MakeHit(c, c.GetCenterPoint(), d.normalized));
        }
    }

    /// <summary>Fires m_projectiles projectiles from the chest along the facing, pitched toward the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        if (m_attackProjectile == null || m_character == null) return;
        var tr = m_character.transform;
        var spawn = m_character.GetCenterPoint() + tr.forward * (m_character.GetRadius() + 0.5f);
        var dir = tr.forward;
        if (m_target != null && !m_target.IsDead())
        {
            var to = m_target.GetCenterPoint() - spawn;
            float flat = new Vector3(to.x, 0f, to.z).magnitude;
            dir = new Vector3(dir.x, 0f, dir.z).normalized * flat + Vector3.up * to.y;
            dir.Normalize();
        }
        for (int i = 0; i < m_projectiles; i++)
        {
            var d = dir;
            if (m_projectileAccuracy > 0f)
                d = Quaternion.AngleAxis(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Vector3.up) * d;
            var go = UnityEngine.Object.Instantiate(m_attackProjectile, spawn, Quaternion.LookRotation(d));
            go.GetComponent<IProjectile>()?.Setup(m_character, d * m_projectileVel, -1f, MakeHit(null, spawn, d), m_weapon, null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Stop()
    {
        if (m_attackDone) return;
        m_attackDone = true;
        if (m_character != null && m_character.m_currentAttack == this) m_character.m_currentAttack = null;
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_aoe;
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    private float m_rayRadius = 0.2f;

    [NonSerialized] private Character m_owner;
    [NonSerialized] private Vector3 m_vel;
    [NonSerialized] private HitData m_originalHitData;
    [NonSerialized] private bool m_didHit;
    [NonSerialized] private float m_age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData == null)
        {
            m_originalHitData = new HitData { m_damage = m_damage, m_pushForce = m_attackForce };
            m_originalHitData.SetAttacker(owner);
        }
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity() => m_vel;

    /// <summary>
    /// This stub tests hits by distance from each living character to the step's segment and
    /// against terrain height only, so buildings and other colliders never stop it, while Valheim's
    /// Projectile uses physics casts.
    /// </summary>
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_age > m_ttl) { ZNetScene.instance.Destroy(gameObject); return; }
        var from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        var to = from + m_vel * dt;
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            if (c == null || c == m_owner || c.IsDead()) continue;
            var col = c.GetComponent<Collider>();
            if (col == null) continue;
            var p = ClosestOnSegment(from, to, c.GetCenterPoint());
            var center = c.GetCenterPoint();
            var flat = new Vector3(p.x - center.x, 0f, p.z - center.z);
            if (flat.magnitude <= c.GetRadius() + m_rayRadius && Math.Abs(p.y - center.y) <= c.GetHeight() * 0.5f + m_rayRadius)
            {
                transform.position = p;
                OnHit(col, p, false, -m_vel.normalized);
                return;
            }
        }
        float ground = ZoneSystem.instance.GetGroundHeight(to);
        if (to.y <= ground)
        {
            to.y = ground;
            transform.position = to;
            OnHit(null, to, false, Vector3.up);
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a;
        float len = ab.sqrMagnitude;
        if (len < 1e-8f) return a;
        return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
    }

    /// <summary>Damages the character hit (or every character within m_aoe), plays the hit effects, spawns m_spawnOnHit, and goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        var hitChar = collider != null ? collider.GetComponentInParent<Character>() : null;
        var targets = new List<Character>();
        if (m_aoe > 0f)
            targets.AddRange(Character.GetAllCharacters().ToList().Where(c => c != null && c != m_owner && !c.IsDead() && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe + c.GetRadius()));
        else if (hitChar != null)
            targets.Add(hitChar);
        foreach (var c in targets)
        {
            var hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            c.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) UnityEngine.Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A projectile that spawns others: each spawned projectile is set up toward the target point.</summary>
public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_spawnRadius = 5f;
    public float m_spawnHeight = 20f;
    public float m_projectileVelocity = 15f;
    private int m_minToSpawn = 1;
    private int m_maxToSpawn = 1;

    [NonSerialized] private Character m_owner;
    [NonSerialized] private HitData m_hitData;
    [NonSerialized] private ItemDrop.ItemData m_item;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_item = item;
        var center = transform.position;
        var target = owner is Humanoid h && owner.GetComponent<MonsterAI>()?.GetTargetCreature() is Character t ? t.transform.position : center;
        int count = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count; i++)
        {
            if (m_spawnPrefab.Length == 0) break;
            var prefab = m_spawnPrefab[UnityEngine.Random.Range(0, m_spawnPrefab.Length)];
            var circle = UnityEngine.Random.insideUnitCircle;
            var point = target + new Vector3(circle.x, 0f, circle.y) * m_spawnRadius;
            var go = Instantiate(prefab, point + Vector3.up * m_spawnHeight, Quaternion.identity);
            var projectile = go.GetComponent<Projectile>();
            if (projectile != null) SetupProjectile(projectile, point);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupProjectile(Projectile projectile, Vector3 targetPoint)
    {
        var dir = (targetPoint - projectile.transform.position).normalized;
        projectile.Setup(m_owner, dir * m_projectileVelocity, -1f, m_hitData?.Clone(), m_item, null);
    }
}

/// <summary>An area of effect: hits every character in its radius once when it wakes.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public int m_statusEffectHash;

    private void Start()
    {
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, transform.position) > m_radius) continue;
            var hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint(), m_statusEffectHash = m_statusEffectHash };
            c.Damage(hit);
        }
    }
}
