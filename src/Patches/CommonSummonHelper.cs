/*
 * Summons helper creatures around configured bosses when damage takes their health into a new
 * step, when health drops below a special threshold, or every set interval through an externally
 * called Tick. Only the client that owns the boss acts, and step and special flags are stored in
 * the boss's ZDO and sent right away, so a change of owner does not fire them again. The
 * per-instance timer state is kept locally instead. Each summon picks a ground position, plays a
 * spawn effect there and waits for it in a coroutine, then instantiates the creature, sets its
 * level, clears its drops and records the boss's ZDOID on it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Tracks the timer for one boss instance; TimerInitialized is false until the first Tick sees
    /// that boss.
    /// </summary>
    internal class BossSummonTracker
    {
        public float LastTimerSummon;
        public bool TimerInitialized;
    }

    internal static class BossSummonState
    {
        /// <summary>
        /// Creates a tracker on first request, so the first call for an instance ID always returns
        /// a tracker that has not been initialized.
        /// </summary>
        public static BossSummonTracker GetOrCreate(int id)
        {
            if (!s_trackers.TryGetValue(id, out var t))
                s_trackers[id] = t = new BossSummonTracker();
            return t;
        }

        public static void Remove(int id) => s_trackers.Remove(id);

        /// <summary>
        /// Keyed by Unity instance ID, which is local to this client, so another client that takes
        /// over a boss starts with a new tracker.
        /// </summary>
        private static readonly Dictionary<int, BossSummonTracker> s_trackers = new Dictionary<int, BossSummonTracker>();
    }

    /// <summary>
    /// Keeps summon trigger flags on the boss's networked object, so every client that later owns
    /// the boss sees the same history.
    /// </summary>
    internal static class BossSummonZdoState
    {
        private const string K_STEPS = "bossadd_bsm_steps";
        private const string K_SPECIAL = "bossadd_bsm_special";

        /// <summary>
        /// Returns false when the boss has no ZDO, so callers treat such a boss as never triggered.
        /// </summary>
        public static bool HasTriggeredStep(Character boss, int step)
        {
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return false;
            // Steps are stored as a comma-separated list, e.g. "3,2,1" after three thresholds have
            // fired.
            return ParseSteps(zdo.GetString(K_STEPS, "")).Contains(step);
        }

        public static void MarkTriggeredStep(Character boss, int step)
        {
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            string s = zdo.GetString(K_STEPS, "");
            // Appends without removing duplicates; the health patch only marks a step after
            // HasTriggeredStep returns false, and parsing into a set tolerates repeats anyway.
            zdo.Set(K_STEPS, string.IsNullOrEmpty(s) ? step.ToString() : s + "," + step);
            // Forcing the send pushes the flag to the network at once instead of waiting for the
            // regular ZDO sync.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        public static bool IsSpecialTriggered(Character boss)
        {
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null && zdo.GetBool(K_SPECIAL, false);
        }

        public static void MarkSpecialTriggered(Character boss)
        {
            if (boss == null) return;
            boss.GetComponent<ZNetView>()?.GetZDO()?.Set(K_SPECIAL, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        private static HashSet<int> ParseSteps(string s)
        {
            var set = new HashSet<int>();
            if (string.IsNullOrEmpty(s)) return set;
            foreach (var token in s.Split(new[] { ',' }))
            {
                // Tokens that are not integers are ignored rather than throwing.
                if (int.TryParse(token, out int v)) set.Add(v);
            }
            return set;
        }
    }

    /// <summary>
    /// Records on each summoned creature which boss summoned it, as a ZDOID stored in the
    /// creature's own ZDO.
    /// </summary>
    internal static class CommonSummonMarker
    {
        private const string K_OWNER = "bossadd_common_summon_owner";

        public static void MarkOwner(GameObject monsterObj, ZDOID bossId)
        {
            var zdo = monsterObj?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            zdo.Set(K_OWNER, bossId);
        }

        public static bool TryGetOwner(Character monster, out ZDOID bossId)
        {
            bossId = ZDOID.None;
            var zdo = monster?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return false;
            bossId = zdo.GetZDOID(K_OWNER);
            // A missing value reads back as ZDOID.None, which is reported as having no owner.
            return !bossId.IsNone();
        }
    }

    internal static class BossSummonHelper
    {
        /// <summary>
        /// The radius in metres for counting existing summons of the same prefab against
        /// MaxTotalSummons.
        /// </summary>
        private const float NearRadius = 50f;
        private const string SpawnEffectName = "fx_summon_skeleton_spawn";

        ///    최소 이격 거리: 보스 반지름 + 이 값 (단, SpawnRadius*0.9를 넘지 않음).
        private const float MinDistanceBuffer = 1.5f;
        /// 유효 위치를 못 찾았을 때만 재시도, 게임 물리 엔진 쿼리는 비싸므로 상한을 둠.
        private const int MaxPlacementAttempts = 8;

        /// 스폰 VFX 재생 시간(ParticleSystem.main.duration + startLifetime)을 VFX 프리팹 Instantiate 없이 계산하되,
        /// 알 수 없는 프리팹이면 합리적인 기본값으로 폴백.
        private const float FallbackEffectDuration = 2f;
        /// <summary>
        /// Measured effect durations per prefab name; a missing prefab stores the fallback, so it
        /// is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, float> s_effectDurationCache = new Dictionary<string, float>();

        /// <summary>
        /// Succeeds only on the client that owns a living boss whose prefab has an enabled summon
        /// config, which keeps other clients from spawning copies.
        /// </summary>
        public static bool TryGetConfig(Character c, out BossConfig cfg)
        {
            cfg = null;
            if (!c.IsOwner() || c.IsDead()) return false;
            string prefab = Utils.GetPrefabName(c.gameObject);
            return BossSummonConfig.All.TryGetValue(prefab, out cfg) && cfg.Enabled.Value;
        }

        public static void Summon(Character boss, BossConfig cfg, string reason)
        {
            if (ZNetScene.instance == null) return;

            string targetPrefab = cfg.SummonPrefab.Value;
            // The count is at least 1, the level is clamped to 1..5 and the cap is at least 1,
            // whatever the config holds.
            int summonCount = Mathf.Max(1, cfg.SummonCount.Value);
            int level = Mathf.Clamp(cfg.SummonLevel.Value, 1, 5);
            int maxTotal = Mathf.Max(1, cfg.MaxTotalSummons.Value);

            // Counts every living character of the summon prefab within 50 m of the boss,
            // including ones that this boss did not summon.
            int existing = CountNearby(boss.transform.position, targetPrefab, NearRadius);
            if (existing >= maxTotal)
            {
                Plugin.Log.LogInfo($"[BossSummon:{cfg.DisplayName}] 생략 - 최대 수 초과 ({existing}/{maxTotal})");
                return;
            }

            // Example: a cap of 6, 4 already nearby and a count of 3 spawn only 2.
            int actualSpawn = Mathf.Min(summonCount, maxTotal - existing);
            GameObject prefab = ZNetScene.instance.GetPrefab(targetPrefab);
            if (prefab == null)
            {
                Plugin.Log.LogError($"[BossSummon:{cfg.DisplayName}] 프리팹 '{targetPrefab}' 없음");
                return;
            }

            StartDelayedSpawns(boss, cfg, prefab, targetPrefab, actualSpawn, level, reason);
        }

        /// <summary>
        /// Unlike Summon, the special summon ignores the nearby count and MaxTotalSummons and
        /// always spawns its configured count.
        /// </summary>
        public static void SpecialSummon(Character boss, BossConfig cfg)
        {
            if (ZNetScene.instance == null) return;
            string prefabName = cfg.SpecialSummonPrefab.Value;
            int count = Mathf.Max(1, cfg.SpecialSummonCount.Value);
            int level = Mathf.Clamp(cfg.SpecialSummonLevel.Value, 1, 5);
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogError($"[BossSummon:{cfg.DisplayName}] 스페셜 프리팹 '{prefabName}' 없음");
                return;
            }
            StartDelayedSpawns(boss, cfg, prefab, prefabName, count, level, "스페셜 소환");
        }

        /// 소환물마다 위치를 미리 확정하고, 등장 연출 재생 후 지연 스폰하는 코루틴을 시작함.
        /// 지연 시간은 프리팹별 캐시된 이펙트 재생시간, 또는 SpawnDelay 설정값(0 이상일 때)을 사용.
        private static void StartDelayedSpawns(Character boss, BossConfig cfg, GameObject prefab, string prefabName, int count, int level, string reason)
        {
            // The spawn radius is raised to at least 2 m so that the distance range in
            // TryPickSpawnPoint is never empty.
            float spawnRadius = Mathf.Max(2f, cfg.SpawnRadius.Value);
            float bossRadius = boss.GetRadius();
            ZDOID bossId = boss.GetZDOID();
            float effectDuration = GetEffectDuration(SpawnEffectName, FallbackEffectDuration);
            float fixedDelay = cfg.SpawnDelay.Value;
            // A SpawnDelay of 0 or more replaces the measured duration, and a negative value keeps
            // the measured effect length.
            if (fixedDelay >= 0f)
                effectDuration = fixedDelay;

            int actualSpawned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 point;
                // When no position is found, the creature spawns at the boss's own position rather
                // than being skipped.
                if (!TryPickSpawnPoint(boss.transform.position, bossRadius, spawnRadius, out point))
                {
                    Plugin.Log.LogWarning($"[BossSummon:{cfg.DisplayName}] 유효한 소환 위치를 찾지 못해 보스 위치로 대체(재시도 {MaxPlacementAttempts}회 소진)");
                    point = boss.transform.position;
                }

                // Each creature gets its own coroutine on the plugin object with a position fixed
                // now, so its effect and its spawn appear at the same spot.
                Plugin.Instance.StartCoroutine(
                    DelayedSpawnRoutine(boss, bossId, prefab, prefabName, point, effectDuration, level, cfg.UseCLLC.Value, cfg.DisplayName));
                actualSpawned++;
            }

            Plugin.Log.LogInfo(
                $"[BossSummon:{cfg.DisplayName}] {prefabName} x{actualSpawned} (Lv.{level}) 예정 [{reason}] — " +
                $"등장 연출 재생 중(약 {effectDuration:F1}초 후 등장)");
        }

        private static System.Collections.IEnumerator DelayedSpawnRoutine(
            Character boss, ZDOID bossId, GameObject prefab, string prefabName,
            Vector3 point, float duration, int level, bool useCLLC, string displayName)
        {
            // The effect is played 0.5 s longer than the wait, so it is still visible when the
            // creature appears.
            BossVFXManager.PlayGlobal(SpawnEffectName, point, duration + 0.5f);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Checked every frame, and Unity's null check on the destroyed boss also catches a
                // boss that was unloaded during the wait.
                if (boss == null || boss.IsDead())
                {
                    Plugin.Log.LogInfo($"[BossSummon:{displayName}] 등장 연출 중 보스 사망/소멸 — 이 소환 취소");
                    yield break;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Checked once more after the loop, so a boss that dies during the final frame does
            // not produce a summon.
            if (boss == null || boss.IsDead())
            {
                Plugin.Log.LogInfo($"[BossSummon:{displayName}] 등장 연출 종료 직전 보스 사망/소멸 — 이 소환 취소");
                yield break;
            }

            SpawnMonster(prefab, point, level, useCLLC, bossId);
        }

        /// 소환 가능 위치 탐색 (보스 주변 무작위 좌표, 물속 위치는 제외).
        private static bool TryPickSpawnPoint(Vector3 bossPos, float bossRadius, float spawnRadius, out Vector3 point)
        {
            // The minimum distance is the boss radius plus 1.5 m, capped at 90% of the spawn
            // radius; e.g. boss radius 3 and spawn radius 2 give min(4.5, 1.8) = 1.8, so distances
            // fall between 1.8 and 2 m.
            float minDistance = Mathf.Min(bossRadius + MinDistanceBuffer, spawnRadius * 0.9f);
            for (int attempt = 0; attempt < MaxPlacementAttempts; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float distance = UnityEngine.Random.Range(minDistance, spawnRadius);
                Vector3 candidate = bossPos + new Vector3(
                    Mathf.Sin(angle) * distance,
                    0f,
                    Mathf.Cos(angle) * distance);

                if (ZoneSystem.instance == null) break;
                // Each random point is dropped onto the solid surface found by the height lookup;
                // a miss uses up one of the 8 attempts.
                if (ZoneSystem.instance.GetSolidHeight(candidate, out float y, 1000))
                {
                    // Points more than 0.5 m below water level are rejected, so summons are not
                    // placed under water.
                    if (ZNet.instance != null && y < ZoneSystem.instance.m_waterLevel - 0.5f) continue;
                    point = new Vector3(candidate.x, y, candidate.z);
                    return true;
                }
            }
            point = Vector3.zero;
            return false;
        }

        /// 프리팹 자식 ParticleSystem들의 main.duration + startLifetime 최댓값을 재생 길이로 계산해 캐시함.
        /// 프리팹을 인스턴스화하지 않고 로컬 파라미터만 참조하므로 불필요한 GameObject 생성/파괴 부하가 없음.
        internal static float GetEffectDuration(string vfxName, float fallback)
        {
            // The first call for a name decides its duration for the rest of the session,
            // including a fallback stored for a missing prefab.
            if (s_effectDurationCache.TryGetValue(vfxName, out var cached))
                return cached;

            float measured = fallback;
            var prefab = ZNetScene.instance?.GetPrefab(vfxName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[BossSummon] '{vfxName}' 프리팹을 찾을 수 없어 기본값({fallback:F1}s)으로 대체");
                s_effectDurationCache[vfxName] = measured;
                return measured;
            }

            float maxEnd = 0f;
            var ps = prefab.GetComponentsInChildren<ParticleSystem>(true);
            var sb = new System.Text.StringBuilder();
            foreach (var p in ps)
            {
                var main = p.main;
                // With two constants the longer lifetime is used; for any other mode the single
                // constant value is read.
                float life = main.startLifetime.mode == ParticleSystemCurveMode.TwoConstants
                    ? Mathf.Max(main.startLifetime.constantMin, main.startLifetime.constantMax)
                    : main.startLifetime.constant;
                // A particle can still be visible until its system's duration plus its lifetime;
                // e.g. duration 1.5 and lifetime 0.5–1.2 give 2.7 s, and the longest system sets
                // the result.
                float end = main.duration + life;
                maxEnd = Mathf.Max(maxEnd, end);

                if (!s_structureLogged.Contains(vfxName))
                {
                    sb.Append($"[{p.gameObject.name}] duration={main.duration:F2}, lifetime={life:F2}, " +
                              $"localPos={p.transform.localPosition}, simSpace={main.simulationSpace} / ");
                }
            }

            // If no particle system yields a positive end time, the fallback of 2 s is kept.
            if (maxEnd > 0f)
                measured = maxEnd;

            // HashSet.Add is true only the first time, so the structure log is written once per
            // effect name.
            if (s_structureLogged.Add(vfxName))
            {
                Plugin.Log.LogInfo(
                    $"[BossSummon] '{vfxName}' 구조 실측(파티클 {ps.Length}개) — {sb} " +
                    $"측정된 재생 길이={measured:F2}초(-1 자동설정 시 이 값 사용)");
            }

            s_effectDurationCache[vfxName] = measured;
            return measured;
        }

        private static readonly HashSet<string> s_structureLogged = new HashSet<string>();

        /// <summary>
        /// If the summon prefab is also in BossStatConfig, the SetLevel call here also runs the
        /// health reapplication patch on the new creature.
        /// </summary>
        private static void SpawnMonster(GameObject prefab, Vector3 pos, int level, bool useCLLC, ZDOID bossId)
        {
            GameObject monsterObj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            if (monsterObj == null) return;

            Character monster = monsterObj.GetComponent<Character>();
            if (monster == null) return;

            if (useCLLC)
                ApplyCLLCLevel(monsterObj, monster, level);
            else
                monster.SetLevel(level);

            // Drops are cleared so that summoned creatures give no loot.
            ClearDrops(monsterObj);

            // The owner is recorded last, after the creature has its level and its drops have been
            // cleared.
            CommonSummonMarker.MarkOwner(monsterObj, bossId);
        }

        internal static void ClearDrops(GameObject obj)
        {
            var drop = obj.GetComponent<CharacterDrop>();
            drop?.m_drops.Clear();
        }

        private static void ApplyCLLCLevel(GameObject obj, Character c, int level)
        {
            // The level component is found by type name, and its Level property is set through
            // reflection; if either is missing, the normal SetLevel is used.
            var creatureLevel = obj.GetComponent("CreatureLevel");
            if (creatureLevel != null)
            {
                var prop = creatureLevel.GetType().GetProperty("Level");
                if (prop != null)
                {
                    prop.SetValue(creatureLevel, level);
                    return;
                }
            }
            c.SetLevel(level);
        }

        private static int CountNearby(Vector3 center, string prefabName, float radius)
        {
            int count = 0;
            // The loop runs over a copied list so that characters added or removed during the
            // count do not affect the enumeration.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != prefabName) continue;
                if (Vector3.Distance(c.transform.position, center) <= radius) count++;
            }
            return count;
        }
    }

    // ─── Harmony 패치 ────────────────────────────────────────────
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BossHealthSummonPatch
    {
        /// <summary>
        /// Runs after every damage RPC; TryGetConfig ensures only the owner of a living, enabled
        /// boss goes on, and pure Timer mode skips the health steps.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!BossSummonHelper.TryGetConfig(__instance, out var cfg)) return;
            if (cfg.TriggerMode.Value == SummonTriggerMode.Timer) return;

            float maxHp = __instance.GetMaxHealth();
            if (maxHp <= 0f) return;
            float ratio = __instance.GetHealth() / maxHp;

            int steps = cfg.HealthStepCount.Value;
            // Example with 4 steps: at 60% health floor(2.4) = 2, which is reported as the 50%
            // step; at full health the step is 4 and nothing happens, and 0 steps never fires.
            int currentStep = Mathf.FloorToInt(ratio * steps);
            if (currentStep >= steps) return;
            // A single hit that crosses several thresholds fires only the step it lands in, and
            // steps passed over are not fired later.
            if (BossSummonZdoState.HasTriggeredStep(__instance, currentStep)) return;

            // The step is marked before summoning, so a repeated damage RPC at the same step
            // cannot summon twice.
            BossSummonZdoState.MarkTriggeredStep(__instance, currentStep);
            float triggerPercent = (float)currentStep / steps * 100f;
            BossSummonHelper.Summon(__instance, cfg, $"체력 ~{triggerPercent:F0}% 단계");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BossSpecialSummonPatch
    {
        /// <summary>
        /// A separate postfix on the same damage RPC, independent of the step patch, that fires the
        /// special summon once per boss.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!BossSummonHelper.TryGetConfig(__instance, out var cfg)) return;
            if (!cfg.SpecialSummonEnabled.Value) return;
            if (BossSummonZdoState.IsSpecialTriggered(__instance)) return;

            float maxHp = __instance.GetMaxHealth();
            if (maxHp <= 0f) return;
            float hpPercent = __instance.GetHealth() / maxHp * 100f;

            // The threshold is compared in percent, e.g. 25 fires the special summon once health
            // is 25% or lower.
            if (hpPercent > cfg.SpecialSummonHealthThreshold.Value) return;

            // The ZDO flag is set before spawning, so the special summon happens at most once even
            // across a change of owner.
            BossSummonZdoState.MarkSpecialTriggered(__instance);
            Plugin.Log.LogInfo($"[BossSummon:{cfg.DisplayName}] 스페셜 소환 발동! 체력 {hpPercent:F1}%");
            BossSummonHelper.SpecialSummon(__instance, cfg);
        }
    }

    public static class BossTimerSummonHandler
    {
        /// <summary>
        /// Run on every call from outside this file, it checks every character for each enabled
        /// config whose mode is not health-only.
        /// </summary>
        public static void Tick()
        {
            foreach (var kv in BossSummonConfig.All)
            {
                BossConfig cfg = kv.Value;
                if (!cfg.Enabled.Value) continue;
                if (cfg.TriggerMode.Value == SummonTriggerMode.Health) continue;

                foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                {
                    // Only owned, living instances of the config's prefab are timed, matching the
                    // owner rule for the damage-based summons.
                    if (c == null || c.IsDead() || !c.IsOwner()) continue;
                    if (Utils.GetPrefabName(c.gameObject) != cfg.PrefabName) continue;

                    var tracker = BossSummonState.GetOrCreate(c.GetInstanceID());
                    float now = Time.time;
                    float interval = cfg.TimerInterval.Value;

                    // The first Tick that sees a boss only starts its clock; e.g. with a 30 s
                    // interval, a boss first seen at 100 s summons on the first Tick at or after
                    // 130 s.
                    if (!tracker.TimerInitialized)
                    {
                        tracker.TimerInitialized = true;
                        tracker.LastTimerSummon = now;
                        continue;
                    }

                    // Time.time is local, and each boss instance keeps its own tracker, so several
                    // bosses of one prefab summon on separate schedules.
                    if (now - tracker.LastTimerSummon < interval) continue;
                    tracker.LastTimerSummon = now;
                    BossSummonHelper.Summon(c, cfg, $"타이머 {interval}초");
                }
            }
        }
    }
}
