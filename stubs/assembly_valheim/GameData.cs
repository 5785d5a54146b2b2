// Stand-in for the game's data: the creatures (with their attacks), items, effects, projectiles and
// status effects that BossAdd's jobs name, built in code as prefabs under an inactive holder, and the
// words of the game's localization. Numbers are plain round values, not the game's own.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the prefabs, weapons and status effects once into a cached Database, then World.Boot
/// copies its lists into ObjectDB and ZNetScene before spawning the local player. Prefab(name)
/// finds only what Register has already added, so the order of Build matters. The blob, lava, stomp
/// and root prefabs come before the projectiles and weapons that name them, and the trophy comes
/// before Creature, which gives each creature a drop of it.
/// </summary>
public static class GameData
{
    public sealed class Database
    {
        public readonly List<GameObject> Prefabs = new List<GameObject>();
        public readonly List<GameObject> Items = new List<GameObject>();
        public readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
        public GameObject PlayerPrefab;
    }

    private static Transform s_holder;
    private static Database s_db;

    public static IEnumerable<KeyValuePair<string, string>> Words(string language)
    {
        bool ko = language == "Korean";
        yield return new KeyValuePair<string, string>("se_tared_name", ko ? "타르 범벅" : "Tared");
        yield return new KeyValuePair<string, string>("se_lightning_name", ko ? "감전" : "Shocked");
        yield return new KeyValuePair<string, string>("se_encumbered_name", ko ? "과적" : "Encumbered");
        yield return new KeyValuePair<string, string>("se_burning_name", ko ? "화상" : "Burning");
        yield return new KeyValuePair<string, string>("se_poison_name", ko ? "중독" : "Poisoned");
        yield return new KeyValuePair<string, string>("se_frost_name", ko ? "냉기" : "Frost");
    }

    /// <summary>Builds every prefab once; later calls return the same database.</summary>
    public static Database Build()
    {
        if (s_db != null) return s_db;
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        s_holder = holder.transform;
        s_db = new Database();

        // Status effects, named as the game names them.
        var tared = Stats("Tared", "$se_tared_name", 10f, -0.2f, new Color(0.2f, 0.2f, 0.2f));
        var lightning = Stats("Lightning", "$se_lightning_name", 4f, -0.1f, new Color(0.6f, 0.8f, 1f));
        var encumbered = Stats("Encumbered", "$se_encumbered_name", 0f, -0.5f, new Color(0.8f, 0.7f, 0.3f));
        encumbered.m_startMessage = "$se_encumbered_name";
        Effect<SE_Burning>("Burning", "$se_burning_name", 5f, new Color(1f, 0.4f, 0f));
        Effect<SE_Burning>("Poison", "$se_poison_name", 10f, new Color(0.3f, 0.8f, 0.2f)).m_poison = true;
        Stats("Frost", "$se_frost_name", 5f, -0.3f, new Color(0.6f, 0.9f, 1f));

        // Effects: particles that go away by themselves.
        var lightningAoe = Effect("lightningAOE", new Color(0.6f, 0.8f, 1f), 1f, 0.5f, 2f);
        var aoe = lightningAoe.AddComponent<Aoe>();
        aoe.m_damage.m_lightning = 20f;
        aoe.m_radius = 4f;
        Effect("vfx_GodExplosion", new Color(0.8f, 0.9f, 1f), 1.5f, 1f, 3f);
        Effect("fx_rock_hit", new Color(0.5f, 0.45f, 0.4f), 0.5f, 0.5f, 2f);
        Effect("fx_summon_skeleton_spawn", new Color(0.4f, 0.1f, 0.6f), 2f, 1f, 4f);
        Effect("fx_summon_skeleton", new Color(0.4f, 0.1f, 0.6f), 1.5f, 0.5f, 3f);
        Effect("fx_eikthyr_stomp", new Color(0.5f, 0.7f, 1f), 0.5f, 0.5f, 2f);
        Effect("vfx_gdking_stomp", new Color(0.4f, 0.6f, 0.2f), 0.5f, 0.5f, 2f);
        Effect("vfx_dragon_coldbreath", new Color(0.7f, 0.9f, 1f), 2f, 1f, 3f);
        Effect("fx_chainlightning_hit", new Color(0.5f, 0.7f, 1f), 0.5f, 0.3f, 2f);
        Effect("fx_blobLava_explosion", new Color(1f, 0.3f, 0f), 1f, 0.5f, 2f);
        Effect("vfx_seeker_queen_breath", new Color(0.4f, 0.9f, 0.3f), 1.5f, 1f, 3f);
        Effect("vfx_blob_attack", new Color(0.3f, 0.6f, 0.2f), 0.5f, 0.5f, 2f);
        tared.m_startEffects = Effects(Effect("vfx_tared", new Color(0.2f, 0.2f, 0.2f), 1f, 0.5f, 2f));

        // Projectiles.
        Projectile("troll_throw_projectile", 20f, Dmg(blunt: 40f), 0f);
        Projectile("gdking_root_projectile", 0f, Dmg(pierce: 30f), 0f);
        var bonemassThrow = Projectile("bonemass_throw_projectile", 10f, Dmg(blunt: 30f, poison: 40f), 3f);
        bonemassThrow.GetComponent<Projectile>().m_hitEffects = Effects(Prefab("vfx_blob_attack"));
        var ice = Projectile("dragon_ice_projectile", 2f, Dmg(frost: 30f, pierce: 10f), 0f);
        ice.GetComponent<Projectile>().m_spawnOnHit = Prefab("fx_eikthyr_stomp");
        ice.AddComponent<ImpactEffect>();
        Projectile("GoblinKing_Beam_projectile", 0f, Dmg(fire: 15f, blunt: 5f), 0f);
        var meteor = Projectile("GoblinKing_Meteor_projectile", 5f, Dmg(fire: 40f, blunt: 20f), 4f);
        meteor.GetComponent<Projectile>().m_hitEffects = Effects(Prefab("fx_blobLava_explosion"));
        var spawner = NewPrefab("GoblinKing_spawn_meteors");
        spawner.AddComponent<ZNetView>();
        var ability = spawner.AddComponent<SpawnAbility>();
        ability.m_spawnPrefab = new[] { meteor };
        SetPrivate(ability, "m_minToSpawn", 3);
        SetPrivate(ability, "m_maxToSpawn", 5);
        Register(spawner);

        // Items: the creatures' weapons, each with its attack.
        var playerSword = Weapon("SwordIron", Melee("swing_longsword", 2.5f), Dmg(slash: 40f), 1f);
        var eikAntler = Weapon("Eikthyr_antler", Melee("attack1", 3f), Dmg(pierce: 25f, lightning: 10f), 2f);
        var eikStomp = Weapon("Eikthyr_stomp", Area("stomp", 6f), Dmg(blunt: 20f, lightning: 20f), 5f);
        var elderStomp = Weapon("gd_king_stomp", Area("stomp", 8f), Dmg(blunt: 40f), 5f);
        var elderShoot = Weapon("gd_king_shoot", Ranged("shoot", Prefab("gdking_root_projectile"), 20f, 1, 1, 0f), Dmg(pierce: 20f), 6f);
        var bmPunch = Weapon("bonemass_attack_punch", Melee("attack_punch", 3.5f), Dmg(blunt: 60f), 2f);
        var bmThrow = Weapon("bonemass_attack_throw", Ranged("attack_throw", bonemassThrow, 20f, 1, 1, 0f), Dmg(blunt: 30f, poison: 40f), 6f);
        bmThrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackRange = 30f;
        var dragonBreath = Weapon("dragon_coldbreath", Melee("attack_breath", 10f, 60f), Dmg(frost: 60f), 6f);
        var dragonShotgun = Weapon("dragon_spit_shotgun", Ranged("attack_shotgun", ice, 30f, 3, 1, 0f, 5f), Dmg(frost: 30f, pierce: 10f), 5f);
        var dragonTaunt = Weapon("dragon_taunt", Taunt("attack_taunt"), default, 20f);
        var gkBeam = Weapon("GoblinKing_Beam", Ranged("beam", Prefab("GoblinKing_Beam_projectile"), 40f, 1, 10, 0.2f), Dmg(fire: 15f, blunt: 5f), 8f);
        var gkNova = Weapon("GoblinKing_Nova", Area("nova", 10f), Dmg(fire: 30f), 8f);
        var gkTaunt = Weapon("GoblinKing_Taunt", Taunt("taunt"), default, 20f);
        var gkMeteors = Weapon("GoblinKing_Meteors", Ranged("meteors", spawner, 10f, 1, 1, 0f), Dmg(fire: 40f, blunt: 20f), 10f);
        var queenBite = Weapon("SeekerQueen_Bite", Melee("attack_bite", 4f), Dmg(pierce: 60f), 3f);
        var queenBreath = Weapon("SeekerQueen_Breath", Area("attack_breath", 8f), Dmg(poison: 40f), 8f);
        queenBreath.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_triggerEffect = Effects(Prefab("vfx_seeker_queen_breath"));
        var faderSwipe = Weapon("Fader_Swipe", Melee("attack_swipe", 5f), Dmg(slash: 80f, fire: 30f), 3f);
        var minionBite = Weapon("minion_bite", Melee("attack", 2f), Dmg(slash: 15f), 2f);
        var mosquitoSting = Weapon("Deathsquito_sting", Melee("attack", 1.5f), Dmg(pierce: 20f), 3f);
        var trophy = NewPrefab("TrophyGoblinKing");
        trophy.AddComponent<ZNetView>();
        trophy.AddComponent<Rigidbody>();
        trophy.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_trophy_goblinking", m_itemType = ItemDrop.ItemData.SharedData.ItemType.Trophy, m_attack = null, m_secondaryAttack = null };
        Body(trophy, new Color(0.9f, 0.5f, 0.2f), 0.4f, false);
        Register(trophy);
        s_db.Items.Add(trophy);

        // Creatures.
        var player = Creature<Player>("Player", "$player", 300f, 0.4f, 1.8f, Character.Faction.Players, false, playerSword);
        UnityEngine.Object.DestroyImmediate(player.GetComponent<MonsterAI>());
        s_db.PlayerPrefab = player;
        Creature<Humanoid>("Eikthyr", "$enemy_eikthyr", 500f, 1.5f, 3f, Character.Faction.Boss, true, eikAntler, eikStomp);
        Creature<Humanoid>("gd_king", "$enemy_gdking", 2500f, 2.5f, 8f, Character.Faction.Boss, true, elderStomp, elderShoot);
        Creature<Humanoid>("Bonemass", "$enemy_bonemass", 5000f, 2f, 5f, Character.Faction.Boss, true, bmPunch, bmThrow);
        Creature<Humanoid>("Dragon", "$enemy_dragon", 7500f, 3f, 5f, Character.Faction.Boss, true, dragonBreath, dragonShotgun, dragonTaunt);
        Creature<Humanoid>("GoblinKing", "$enemy_goblinking", 10000f, 2f, 6f, Character.Faction.Boss, true, gkBeam, gkNova, gkTaunt, gkMeteors);
        Creature<Humanoid>("SeekerQueen", "$enemy_seekerqueen", 12500f, 3f, 4f, Character.Faction.Boss, true, queenBite, queenBreath);
        Creature<Humanoid>("Fader", "$enemy_fader", 15000f, 2.5f, 6f, Character.Faction.Boss, true, faderSwipe);
        foreach (var (name, health) in new[] { ("Greydwarf_Elite", 300f), ("Skeleton", 40f), ("Hatchling", 100f), ("Goblin", 175f), ("Seeker", 200f),
                     ("Charred_Melee", 250f), ("Troll", 600f), ("Draugr_Elite", 210f), ("StoneGolem", 800f), ("GoblinBrute", 800f), ("SeekerBrute", 1000f),
                     ("SeekerBrood", 30f), ("Blob", 50f), ("Neck", 10f), ("Boar", 10f) })
            Creature<Humanoid>(name, "$enemy_" + name.ToLowerInvariant(), health, 0.5f, 1.8f, Character.Faction.ForestMonsters, false, minionBite);
        var mosquito = Creature<Humanoid>("Deathsquito", "$enemy_deathsquito", 10f, 0.4f, 1f, Character.Faction.PlainsMonsters, false, mosquitoSting);
        mosquito.GetComponent<Character>().m_flying = true;

        // A tree for the Elder's grove.
        var tree = NewPrefab("Beech_small2");
        tree.AddComponent<ZNetView>();
        Body(tree, new Color(0.3f, 0.5f, 0.2f), 1f, false);
        Register(tree);

        EngineLoop.MarkAssets(holder);
        return s_db;
    }

    private static GameObject NewPrefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        return go;
    }

    private static void Register(GameObject prefab) => s_db.Prefabs.Add(prefab);
    private static GameObject Prefab(string name) => s_db.Prefabs.Find(p => p.name == name);

    private static void SetPrivate(object target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

    private static HitData.DamageTypes Dmg(float blunt = 0f, float slash = 0f, float pierce = 0f, float fire = 0f, float frost = 0f, float lightning = 0f, float poison = 0f) =>
        new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_fire = fire, m_frost = frost, m_lightning = lightning, m_poison = poison };

    private static EffectList Effects(params GameObject[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i] };
        return list;
    }

    private static SE_Stats Stats(string name, string displayName, float ttl, float speed, Color iconColor)
    {
        var se = Effect<SE_Stats>(name, displayName, ttl, iconColor);
        se.m_speedModifier = speed;
        return se;
    }

    private static T Effect<T>(string name, string displayName, float ttl, Color iconColor) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = displayName;
        se.m_ttl = ttl;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        var pixels = new Color[32 * 32];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (i / 32 + i % 32) % 4 == 0 ? new Color(0f, 0f, 0f, 0f) : iconColor;
        tex.SetPixels(pixels);
        tex.Apply();
        se.m_icon = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        se.m_icon.name = name.ToLowerInvariant() + "_icon";
        s_db.StatusEffects.Add(se);
        return se;
    }

    private static GameObject Effect(string name, Color color, float duration, float lifetime, float timeout)
    {
        var go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        var ps = go.AddComponent<ParticleSystem>();
        ps.m_duration = duration;
        ps.m_startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.5f, lifetime);
        ps.m_startColor = new ParticleSystem.MinMaxGradient(color);
        go.AddComponent<ParticleSystemRenderer>().m_materials = new[] { new Material(Shader.Find("Particles/Standard")).WithProperty("_TintColor", color) };
        go.AddComponent<TimedDestruction>().m_timeout = timeout;
        Register(go);
        return go;
    }

    private static GameObject Projectile(string name, float gravity, HitData.DamageTypes damage, float aoe)
    {
        var go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        var p = go.AddComponent<Projectile>();
        p.m_gravity = gravity;
        p.m_damage = damage;
        p.m_aoe = aoe;
        var ps = go.AddComponent<ParticleSystem>();
        ps.m_loop = true;
        Register(go);
        return go;
    }

    private static Attack Melee(string anim, float range, float angle = 90f) =>
        new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = anim, m_attackRange = range, m_attackAngle = angle };
    private static Attack Area(string anim, float radius) =>
        new Attack { m_attackType = Attack.AttackType.Area, m_attackAnimation = anim, m_attackRange = 0f, m_attackRayWidth = radius };
    private static Attack Taunt(string anim) =>
        new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = anim, m_attackDuration = 2f };
    private static Attack Ranged(string anim, GameObject projectile, float velocity, int projectiles, int bursts, float burstInterval, float accuracy = 0f) =>
        new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = anim, m_attackProjectile = projectile, m_projectileVel = velocity,
            m_projectiles = projectiles, m_projectileBursts = bursts, m_burstInterval = burstInterval, m_projectileAccuracy = accuracy,
        };

    private static GameObject Weapon(string name, Attack attack, HitData.DamageTypes damage, float aiInterval)
    {
        var go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(),
            m_damages = damage,
            m_attack = attack,
            m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None },
            m_aiAttackInterval = aiInterval,
            m_aiAttackRange = Mathf.Max(attack.m_attackRange, attack.m_attackRayWidth),
        };
        Register(go);
        s_db.Items.Add(go);
        return go;
    }

    private static void Body(GameObject go, Color color, float size, bool glow)
    {
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        var r = body.AddComponent<SkinnedMeshRenderer>();
        r.m_size = Vector3.one * size;
        r.m_materials = new[] { new Material(Shader.Find("Custom/Creature")).WithProperty("_Color", color).WithProperty("_EmissionColor", color * 0.2f) };
        if (!glow) return;
        var aura = new GameObject("Aura");
        aura.transform.SetParent(go.transform, false);
        var ps = aura.AddComponent<ParticleSystem>();
        ps.m_startColor = new ParticleSystem.MinMaxGradient(color);
        ps.m_loop = true;
        aura.AddComponent<Light>().color = color;
    }

    private static GameObject Creature<T>(string name, string displayName, float health, float radius, float height, Character.Faction faction, bool boss, params GameObject[] weapons) where T : Character
    {
        var go = NewPrefab(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        var col = go.AddComponent<CapsuleCollider>();
        col.radius = radius;
        col.height = height;
        col.center = Vector3.up * (height * 0.5f);
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();
        var c = go.AddComponent<T>();
        c.m_name = displayName;
        c.m_health = health;
        c.m_faction = faction;
        c.m_boss = boss;
        c.m_bossEvent = boss ? "boss_" + name.ToLowerInvariant() : "";
        if (c is Humanoid h) h.m_defaultItems = weapons;
        go.AddComponent<MonsterAI>().m_minAttackInterval = boss ? 2f : 0f;
        var drop = go.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab("TrophyGoblinKing") });
        Body(go, boss ? new Color(0.8f, 0.8f, 0.9f) : new Color(0.5f, 0.5f, 0.5f), Mathf.Max(radius * 2f, 0.5f), boss);
        Register(go);
        return go;
    }
}

/// <summary>The game's collision-impact damage; the stand-in world has no collisions, so it holds its data only.</summary>
public class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
}

/// <summary>Destroys its object m_timeout seconds after it wakes, as the game's effects do.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Start() => StartCoroutine(DestroyLater());

    private System.Collections.IEnumerator DestroyLater()
    {
        yield return new WaitForSeconds(m_timeout);
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>What the game's main scene does: the databases, the network, the scene, the game and the local player.</summary>
public static class World
{
    public static void Boot(Vector3 playerSpawn)
    {
        var db = GameData.Build();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var objectDB = main.AddComponent<ObjectDB>();
        objectDB.m_items = new List<GameObject>(db.Items);
        objectDB.m_StatusEffects = new List<StatusEffect>(db.StatusEffects);
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(db.Prefabs);
        main.AddComponent<ZoneSystem>();
        main.AddComponent<MessageHud>();
        main.AddComponent<EnemyHud>();
        main.AddComponent<Game>().m_playerPrefab = db.PlayerPrefab;
        main.SetActive(true);
        var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        camera.transform.position = playerSpawn + new Vector3(0f, 10f, -10f);
        _ = Localization.instance;
        Game.instance.SpawnPlayer(playerSpawn);
    }
}
