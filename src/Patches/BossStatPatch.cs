/*
 * Scales the health, movement speed and attack speed of bosses listed in BossStatConfig by hooking
 * the moments when a character is created, levelled and equipped. Every multiplier is applied to a
 * base value cached per prefab name on first use, so running the patches again recomputes the
 * value from that base instead of stacking the multiplier. Health is reapplied after SetLevel
 * because that call can overwrite the maximum health set in Awake. Attack speed is split three
 * ways: the AI minimum interval, a per-boss clone of each weapon's shared data, and an
 * animation-speed handler that only acts while the boss is attacking.
 */
using bossadd.Patches;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Applies the health and movement multipliers to configured non-player characters as soon as
    /// they wake; the health logic is shared with the SetLevel patch below.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class BossStatCharacterPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // Players are never scaled, even if a player prefab name were listed in the config.
            if (__instance.IsPlayer()) return;

            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // The prefab name with clone suffixes removed is the lookup key for both the config
            // and every cache in this file, so all instances of one boss share the same base
            // values.
            if (!BossStatConfig.All.TryGetValue(prefab, out var entry)) return;

            ApplyHealthMultiplier(__instance, prefab, entry, "Awake");

            float speedMult = entry.MoveSpeedMultiplier.Value;
            // A multiplier of exactly 1 (within float tolerance) leaves the speeds unchanged and
            // caches nothing.
            if (!Mathf.Approximately(speedMult, 1f))
            {
                // The first instance of a prefab that reaches this point fixes the base speeds for
                // the rest of the session, and later instances are scaled from that cache rather
                // than from their own fields.
                if (!s_originalSpeed.TryGetValue(prefab, out var orig))
                {
                    orig = new SpeedSet
                    {
                        Walk   = __instance.m_walkSpeed,
                        Run    = __instance.m_runSpeed,
                        Speed  = __instance.m_speed,
                        Swim   = __instance.m_swimSpeed,
                        FlySlow = __instance.m_flySlowSpeed,
                        FlyFast = __instance.m_flyFastSpeed,
                        Turn   = __instance.m_turnSpeed,
                        SwimTurn = __instance.m_swimTurnSpeed,
                        FlyTurn  = __instance.m_flyTurnSpeed,
                    };
                    s_originalSpeed[prefab] = orig;
                    Plugin.Log.LogInfo(
                        $"[BossStat:{entry.DisplayName}] 원본 이동속도 캐싱 (최초 1회): " +
                        $"걷기={orig.Walk:F1} 달리기={orig.Run:F1} 조그={orig.Speed:F1} 수영={orig.Swim:F1} " +
                        $"비행저속={orig.FlySlow:F1} 비행고속={orig.FlyFast:F1} " +
                        $"회전={orig.Turn:F0} 수영회전={orig.SwimTurn:F0} 비행회전={orig.FlyTurn:F0}");
                }

                // Only the linear speeds are captured here, and only so the log can show before
                // and after values.
                float oWalk  = __instance.m_walkSpeed;
                float oRun   = __instance.m_runSpeed;
                float oSpeed = __instance.m_speed;
                float oSwim  = __instance.m_swimSpeed;
                float oFlySl = __instance.m_flySlowSpeed;
                float oFlyFa = __instance.m_flyFastSpeed;

                // Each value is the cached base times the multiplier, e.g. a base run speed of 6
                // with multiplier 1.5 gives 9 on every instance, however often this runs.
                __instance.m_walkSpeed     = orig.Walk     * speedMult;
                __instance.m_runSpeed      = orig.Run      * speedMult;
                __instance.m_speed         = orig.Speed    * speedMult;
                __instance.m_swimSpeed     = orig.Swim     * speedMult;
                __instance.m_flySlowSpeed  = orig.FlySlow  * speedMult;
                __instance.m_flyFastSpeed  = orig.FlyFast  * speedMult;
                // The turn rates are scaled as well so that the boss can still turn to face
                // targets at its new speed; they are left out of the log line.
                __instance.m_turnSpeed     = orig.Turn     * speedMult;
                __instance.m_swimTurnSpeed = orig.SwimTurn * speedMult;
                __instance.m_flyTurnSpeed  = orig.FlyTurn  * speedMult;

                Plugin.Log.LogInfo(
                    $"[BossStat:{entry.DisplayName}] 이동속도 x{speedMult:F2}  " +
                    $"걷기 {oWalk:F1}→{__instance.m_walkSpeed:F1}  달리기 {oRun:F1}→{__instance.m_runSpeed:F1}  " +
                    $"조그 {oSpeed:F1}→{__instance.m_speed:F1}  수영 {oSwim:F1}→{__instance.m_swimSpeed:F1}  " +
                    $"비행저속 {oFlySl:F1}→{__instance.m_flySlowSpeed:F1}  비행고속 {oFlyFa:F1}→{__instance.m_flyFastSpeed:F1}");
            }
        }

        /// ZNetScene에서 프리팹의 Character.m_health(SOT)를 가져온다.
        private static float GetPrefabBaseMaxHealth(string prefabName, float fallback)
        {
            // Reads m_health from the registered prefab, which a running instance's Awake or
            // SetLevel never modifies, so the base stays correct whatever the current instance
            // holds.
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefabName)
                : null;
            var ch = prefab != null ? prefab.GetComponent<Character>() : null;
            // If the scene or prefab is not available, the instance's current maximum health
            // becomes the cached base, which may already include a level bonus or an earlier
            // multiplier.
            if (ch == null)
            {
                Plugin.Log.LogWarning(
                    $"[BossStat] 프리팹 '{prefabName}'에서 Character를 찾을 수 없음 — " +
                    $"현재값({fallback:F0})으로 폴백(세션 오염 위험 있음)");
                return fallback;
            }
            return ch.m_health;
        }

        /// <summary>
        /// Sets the new maximum health to the prefab base times the multiplier and the level while
        /// keeping the same fraction of health, and is called from both Awake and SetLevel.
        /// </summary>
        internal static void ApplyHealthMultiplier(
            Character character, string prefab, BossStatEntry entry, string trigger)
        {
            float healthMult = entry.HealthMultiplier.Value;
            // With a multiplier of 1 the method returns before caching, so the prefab base is only
            // read for bosses that are actually scaled.
            if (Mathf.Approximately(healthMult, 1f)) return;

            float currentMax     = character.GetMaxHealth();
            float currentHealth  = character.GetHealth();

            // The base is cached once per prefab name, so the Awake call and the later SetLevel
            // call both multiply the same value.
            if (!s_originalMaxHp.TryGetValue(prefab, out float orig))
            {
                //   ZNetScene.instance.GetPrefab(prefab)으로 시작 시 SOT(m_health)를
                //   직접 읽어오므로, 캐시 상태와 무관하게 항상 정확한 base값을 보장함.
                orig = GetPrefabBaseMaxHealth(prefab, currentMax);
                s_originalMaxHp[prefab] = orig;
                Plugin.Log.LogInfo(
                    $"[BossStat:{entry.DisplayName}] 원본 최대체력 캐싱 (프리팹 기준, 최초 1회): {orig:F0}");
            }

            // Example: prefab health 5000 with multiplier 2 gives 10000, and with the boss at 2500
            // of 5000 the ratio is 0.5 and the new health is 5000. Each level above the first
            // adds the scaled prefab health once more, as the game's own level bonus does.
            float newMax     = orig * healthMult * character.GetLevel();
            // A maximum of 0 or less is treated as full health so that the division cannot produce
            // an invalid ratio.
            float healthRatio = currentMax > 0f ? currentHealth / currentMax : 1f;
            float newHealth  = healthRatio * newMax;

            // The maximum is set before the current health so that the new health value is not
            // limited by the old maximum.
            character.SetMaxHealth(newMax);
            character.SetHealth(newHealth);

            Plugin.Log.LogInfo(
                $"[BossStat:{entry.DisplayName}] 체력[{trigger}]  " +
                $"base(프리팹)={orig:F0} x{healthMult:F2} = {newMax:F0}  " +
                $"(현재값 {currentMax:F0}→{newMax:F0}, 비율 {healthRatio:P0} 유지, HP {currentHealth:F0}→{newHealth:F0})");
        }

        /// <summary>
        /// Both caches are keyed by prefab name and live for the whole process, and nothing in this
        /// file removes entries.
        /// </summary>
        private static readonly Dictionary<string, float>      s_originalMaxHp = new Dictionary<string, float>();
        private static readonly Dictionary<string, SpeedSet>   s_originalSpeed = new Dictionary<string, SpeedSet>();

        /// <summary>
        /// Holds the nine movement and turn values read from the first instance of a prefab.
        /// </summary>
        private sealed class SpeedSet
        {
            public float Walk;
            public float Run;
            public float Speed;
            public float Swim;
            public float FlySlow;
            public float FlyFast;
            public float Turn;
            public float SwimTurn;
            public float FlyTurn;
        }
    }

    // ------------------------------------------------------------------
    // Character.SetLevel(...)이 보스 Awake 이후에 호출되면서
    // 최대 체력을 다시 덮어쓸 수 있음.
    // 이 추가 패치는 그 이후에 항상 배율을 한 번 더 재적용하여 순서 문제로
    // 배율이 무효화되는 문제를 방지함.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(Character), "SetLevel")]
    public static class BossStatLevelPatch
    {
        /// <summary>
        /// Runs after every SetLevel on a configured boss, which includes the SetLevel call the
        /// summon helper makes on its spawns, and reapplies the health multiplier from the cached
        /// base.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (__instance.IsPlayer()) return;

            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossStatConfig.All.TryGetValue(prefab, out var entry)) return;

            BossStatCharacterPatch.ApplyHealthMultiplier(__instance, prefab, entry, "SetLevel 이후 재적용");
        }
    }

    /// 보스 몬스터 AI의 m_minAttackInterval을 배율 적용
    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    public static class BossStatMonsterAIPatch
    {
        [HarmonyPostfix]
        public static void Postfix(MonsterAI __instance)
        {
            // Unlike the Character patches, this one has no player check, because it only looks
            // for prefab names present in the config.
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossStatConfig.All.TryGetValue(prefab, out var entry)) return;

            // The same AttackSpeedMultiplier value drives this interval, the weapon cooldown patch
            // and the animation handler.
            float speedMult = entry.AttackSpeedMultiplier.Value;
            if (Mathf.Approximately(speedMult, 1f)) return;

            // 배율을 역수로 적용: 쿨타임은 낮을수록 공격이 빠름 (2.0 = 2배 빠름, 0.5 = 2배 느림)
            // m_minAttackInterval = 공격 간격 하한선
            if (!s_originalAttackInterval.TryGetValue(prefab, out float origInterval))
            {
                // The first MonsterAI seen for a prefab supplies the base interval, and later
                // instances reuse it so that the division never compounds.
                origInterval = __instance.m_minAttackInterval;
                s_originalAttackInterval[prefab] = origInterval;
                Plugin.Log.LogInfo(
                    $"[BossStat:{entry.DisplayName}] 원본 공격 간격(하한선) 캐싱 (최초 1회): " +
                    $"{origInterval:F2}s");
            }

            // A base of zero or less means there is no lower limit, so there is nothing to scale.
            if (origInterval <= 0f) return;

            // Example: a base of 4 s with multiplier 2 gives 2 s, and with multiplier 0.5 it gives
            // 8 s.
            float newInterval = origInterval / speedMult;
            float oldInterval = __instance.m_minAttackInterval;
            __instance.m_minAttackInterval = newInterval;

            Plugin.Log.LogInfo(
                $"[BossStat:{entry.DisplayName}] 공격 간격(하한선)  " +
                $"base={origInterval:F2}s / x{speedMult:F2} = {newInterval:F2}s  " +
                $"(현재값 {oldInterval:F2}s→{newInterval:F2}s) — " +
                $"실제 쿨타임은 아래 BossAttackIntervalPatch가 별도 처리");
        }

        private static readonly System.Collections.Generic.Dictionary<string, float>  s_originalAttackInterval = new Dictionary<string, float>();
    }

    /// 보스(인간형)가 장착하는 무기의 ItemData.m_shared.m_aiAttackInterval을 배율 적용
    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    public static class BossAttackIntervalPatch
    {
        /// <summary>
        /// Runs after the humanoid boss has received its default items and points every attacking
        /// weapon at a cloned, scaled SharedData so that the cooldown change stays with this boss
        /// type.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance)
        {
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossStatConfig.All.TryGetValue(prefab, out var entry)) return;

            float speedMult = entry.AttackSpeedMultiplier.Value;
            if (Mathf.Approximately(speedMult, 1f)) return;

            // aiAttackInterval = 실제 공격 간격(쿨타임).
            //   shared.attack(ItemDrop 내부 Attack 객체)이 null인 아이템은 공격 불가 무기(방패 등)이므로 건너뜀.
            Inventory inv = __instance.GetInventory();
            if (inv == null) return;

            int scaled = 0;
            // The loop counts the items it redirects, for the summary log line.
            foreach (var item in inv.GetAllItems())
            {
                var shared = item.m_shared;
                // Items with no attack object, such as shields, and items whose AI cooldown is
                // zero or less are skipped and left untouched.
                if (shared?.m_attack == null || shared.m_aiAttackInterval <= 0f) continue;

                // The cache key combines the boss and weapon names, so two bosses that carry the
                // same weapon each get their own clone with their own multiplier.
                string weaponName = item.m_dropPrefab != null ? item.m_dropPrefab.name : shared.m_name;
                string key = prefab + "::" + weaponName;
                // The clone is scaled only when it is first created, and later instances of the
                // boss reuse the already scaled data, so the cooldown is divided exactly once.
                if (!s_scaledSharedCache.TryGetValue(key, out var scaledShared))
                {
                    // 무기 프리팹을 복제해 보스 전용 SharedData 인스턴스를 만들어 아이템에 지정함.
                    //   무기 프리팹 원본(다른 보스/일반몹)은 건드리지 않음.
                    scaledShared = CloneSharedData(item.m_dropPrefab, shared);
                    if (scaledShared == null) continue;
                    // The base cooldown is read from the fresh clone, so it always comes from the
                    // unscaled prefab values.
                    float baseInterval = scaledShared.m_aiAttackInterval;
                    // base 쿨타임을 배율로 나눠서, 값이 작을수록 공격이 더 자주 나감
                    // (배율 2 → 쿨타임 절반 = 공격 빈도 2배 / 배율 0.5 → 쿨타임 2배 = 공격 빈도 절반)
                    scaledShared.m_aiAttackInterval = baseInterval / speedMult;
                    s_scaledSharedCache[key] = scaledShared;
                    Plugin.Log.LogInfo(
                        $"[BossStat:{entry.DisplayName}] 무기 '{weaponName}' 실제 쿨타임(aiAttackInterval) " +
                        $"base={baseInterval:F2}s / x{speedMult:F2} = {scaledShared.m_aiAttackInterval:F2}s");
                }

                // Every matching item, including those on later instances, now refers to the
                // shared clone instead of the weapon prefab's data.
                item.m_shared = scaledShared;
                scaled++;
            }

            if (scaled > 0)
            {
                Plugin.Log.LogInfo(
                    $"[BossStat:{entry.DisplayName}] 공격 쿨타임 배율 적용 완료 — {scaled}개 아이템, x{speedMult:F2}");
            }
        }

        /// 원본 무기 프리팹의 SharedData를 복사해 보스 전용 인스턴스로 만든다.
        /// 프리팹 자체(다른 보스/일반몹 공유)는 건드리지 않음.
        private static ItemDrop.ItemData.SharedData CloneSharedData(
            GameObject weaponPrefab, ItemDrop.ItemData.SharedData fallback)
        {
            // Without a drop prefab there is nothing to clone, and the caller skips the item.
            if (weaponPrefab == null) return null;

            bool wasActive = weaponPrefab.activeSelf;
            // The prefab is deactivated before Instantiate so that the copy is created inactive
            // and its components do not start as a live item in the world; the prefab's own active
            // flag is restored right after.
            weaponPrefab.SetActive(false);

            var clone = UnityEngine.Object.Instantiate(weaponPrefab);
            weaponPrefab.SetActive(wasActive);

            clone.name = weaponPrefab.name + "_BossStatClone";
            // The clone must outlive scene changes because its SharedData stays referenced from
            // the cache and from the bosses' items.
            UnityEngine.Object.DontDestroyOnLoad(clone);
            clone.SetActive(false);

            var itemDrop = clone.GetComponent<ItemDrop>();
            // If the clone has no ItemDrop with shared data, it is destroyed and the item keeps
            // its original data.
            if (itemDrop?.m_itemData?.m_shared == null)
            {
                Plugin.Log.LogWarning(
                    $"[BossStat] '{weaponPrefab.name}' SharedData 클론 실패 — 원본 유지");
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // The returned object belongs to the hidden clone, so the caller can change it without
            // writing to the weapon prefab.
            return itemDrop.m_itemData.m_shared;
        }

        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> s_scaledSharedCache = new Dictionary<string, ItemDrop.ItemData.SharedData>();
    }

    // ------------------------------------------------------------------
    // m_minAttackInterval/m_aiAttackInterval의 "배율"는 실제 공격 쿨타임만
    // 조정할 뿐, 각 공격 모션의 재생 속도는 건드리지 않는다.
    // 결과적으로 간격을 줄여도 공격 "동작 자체"는 애니메이션 길이만큼 유지되어
    // 체감 공격 빈도가 예상만큼 늘지 않는 문제 보완.
    // AnimationSpeedManager에 핸들러를 등록해 공격 중인 보스의 애니메이션 속도에 배율을 곱함.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(Game), "Awake")]
    public static class BossAttackAnimationSpeedPatch
    {
        /// <summary>
        /// Game.Awake can run more than once per process, and this flag keeps the handler from
        /// being added again and multiplying the speed twice.
        /// </summary>
        private static bool s_registered;

        [HarmonyPostfix]
        public static void Postfix()
        {
            // The flag is set before the attempt, so a failed registration is not retried later in
            // the session.
            if (s_registered) return;
            s_registered = true;

            try
            {
                AnimationSpeedManager.Add((character, speed) =>
                {
                    // Any character that is not a configured boss in an attack gets the speed it
                    // was given, unchanged, so other handlers' results pass through.
                    if (character == null || character.IsPlayer() || !character.InAttack())
                        return speed;

                    string prefab = Utils.GetPrefabName(character.gameObject);
                    if (!BossStatConfig.All.TryGetValue(prefab, out var entry)) return speed;

                    // Example: an incoming speed of 1 and multiplier 2 return 2, so the attack
                    // plays in half its normal time.
                    float mult = entry.AttackSpeedMultiplier.Value;
                    if (Mathf.Approximately(mult, 1f)) return speed;

                    // 배율 2 → 애니메이션 2배 빠르게(길이 절반)
                    return speed * mult;
                }, 0);

                Plugin.Log.LogInfo(
                    "[BossStat] AnimationSpeedManager 공격 애니메이션 속도 핸들러 등록 완료 — " +
                    "공격 동작 자체의 재생 속도를 AttackSpeedMultiplier만큼 조절(간격 축소만으로는 " +
                    "애니메이션 길이에 막혀 체감이 안 되는 문제 보완).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"[BossStat] AnimationSpeedManager 핸들러 등록 실패 — " +
                    $"공격 간격(하한선/실제 쿨타임)은 정상 적용되나 애니메이션 재생 속도 보정만 비활성화됩니다. {e}");
            }
        }
    }
}
