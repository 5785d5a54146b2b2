/*
 * Drives helper summons for the Eikthyr boss and removes them when players or the boss die. Awake
 * stamps a per-instance spawn time in an in-memory map. Tick walks owned, living Eikthyr
 * characters and, after a 3-second grace, fires health-step summons, a one-time special summon and
 * interval summons, depending on the trigger mode. Fired steps and the special flag are written to
 * the boss's ZDO, so a new owner does not fire them again, while timer state stays local. Regular
 * summons are capped by counting nearby ones and placed on a ring around the boss.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>에이크쉬르 개체별 소환 타이머 상태.</summary>
    internal class EikthyrSummonTracker
    {
        /// <summary>
        /// Time of the last timer summon; meaningful only once TimerInitialized has been set on the
        /// first tick after the grace.
        /// </summary>
        public float LastTimerSummon;
        public bool TimerInitialized;
        /// <summary>
        /// float.MinValue makes Time.time − SpawnTime huge, so a boss with no Awake record is never
        /// held in the grace period.
        /// </summary>
        public float SpawnTime = float.MinValue;
    }

    /// <summary>인스턴스 ID별 소환 상태 캐시.</summary>
    internal static class EikthyrSummonState
    {
        /// <summary>
        /// Keyed by Unity instance ID and kept only in this process's memory; an entry is removed
        /// when its boss dies.
        /// </summary>
        private static readonly Dictionary<int, EikthyrSummonTracker> s_map =
            new Dictionary<int, EikthyrSummonTracker>();

        /// <summary>
        /// Creates an entry on first lookup, so callers never get null; a repeated ID returns the
        /// same tracker.
        /// </summary>
        public static EikthyrSummonTracker GetOrCreate(int id)
        {
            EikthyrSummonTracker tracker;
            if (!s_map.TryGetValue(id, out tracker))
            {
                tracker = new EikthyrSummonTracker();
                s_map[id] = tracker;
            }
            return tracker;
        }

        public static void Remove(int id)
        {
            s_map.Remove(id);
        }
    }

    /// <summary>HP 단계·스페셜 소환 발동 여부를 보스 ZDO에 저장해 소유권이 바뀌어도 1회만 발동되게 한다.</summary>
    internal static class EikthyrSummonZdoState
    {
        /// <summary>
        /// Fired steps are stored as a comma-separated string; steps 3 then 2 give "3,2".
        /// </summary>
        private const string K_STEPS = "bossadd_eik_steps";
        private const string K_SPECIAL = "bossadd_eik_special";

        public static bool HasTriggeredStep(Character boss, int step)
        {
            ZDO zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            // A boss without a network record reports no steps as fired.
            if (zdo == null) return false;
            return ParseSteps(zdo.GetString(K_STEPS, "")).Contains(step);
        }

        public static void MarkTriggeredStep(Character boss, int step)
        {
            ZDO zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            string steps = zdo.GetString(K_STEPS, "");
            // Appends without a duplicate check; Tick calls HasTriggeredStep first.
            zdo.Set(K_STEPS, string.IsNullOrEmpty(steps) ? step.ToString() : steps + "," + step);
            // Pushes the updated record out to the network at once.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        public static bool IsSpecialTriggered(Character boss)
        {
            ZDO zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null && zdo.GetBool(K_SPECIAL, false);
        }

        public static void MarkSpecialTriggered(Character boss)
        {
            if (boss == null) return;
            boss.GetComponent<ZNetView>()?.GetZDO()?.Set(K_SPECIAL, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        /// <summary>
        /// An empty string gives an empty set; parts that do not parse as integers are dropped
        /// silently.
        /// </summary>
        private static HashSet<int> ParseSteps(string s)
        {
            var result = new HashSet<int>();
            if (string.IsNullOrEmpty(s)) return result;
            foreach (string part in s.Split(','))
            {
                int step;
                if (int.TryParse(part, out step))
                    result.Add(step);
            }
            return result;
        }
    }

    /// <summary>에이크쉬르가 스폰되었을 때 스폰 시각을 기록(소환 유예 시작).</summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class EikthyrSpawnTimePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "Eikthyr") return;
            var state = EikthyrSummonState.GetOrCreate(__instance.GetInstanceID());
            // Tick skips this boss for 3 seconds after this stamp.
            state.SpawnTime = Time.time;
            Plugin.Log.LogInfo("[EikthyrSummon] 에이크쉬르 스폰 시각 기록 (소환 유예 시작)");
        }
    }

    /// <summary>HP 단계·스페셜·타이머 소환 트리거 핸들러. 매 틱 Tick()을 호출한다.</summary>
    public static class EikthyrTimerSummonHandler
    {
        public static void Tick()
        {
            if (!EikthyrSummonConfig.Enabled.Value) return;
            if (Plugin.SummonBlocked) return;
            // Nothing fires while disabled, while Plugin.SummonBlocked is set, or while the local
            // player is missing or dead.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;

            SummonTriggerMode mode = EikthyrSummonConfig.TriggerMode.Value;

            // Iterates a copy, so the loop is unaffected if the character list changes while
            // summons are created.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                // Only the owning client processes a boss, so each trigger is decided on a single
                // peer.
                if (c == null || c.IsDead() || !c.IsOwner()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "Eikthyr") continue;

                var state  = EikthyrSummonState.GetOrCreate(c.GetInstanceID());

                float maxHp = c.GetMaxHealth();
                // A zero max health is skipped so the ratio below never divides by zero.
                if (maxHp <= 0f) continue;

                float hpRatio = c.GetHealth() / maxHp;

                // 스폰 직후 유예 구간: 초반 HP 단계 연쇄 소환 방지
                if (Time.time - state.SpawnTime < 3f) continue;

                // ── HP 단계 트리거 — ZDO 확정 후 1회만 발사 ──────────────────
                if (mode != SummonTriggerMode.Timer)
                {
                    int stepCount   = EikthyrSummonConfig.HealthStepCount.Value;
                    // Example with 4 steps: 60% health gives floor(2.4) = 2; full health gives 4,
                    // which the check below excludes, so nothing fires before health drops under
                    // the top step.
                    int currentStep = Mathf.FloorToInt(hpRatio * stepCount);

                    // Each step fires once per boss record; a drop across several steps in one
                    // tick fires only the step it lands in, and the steps passed over stay unfired
                    // unless health returns to them.
                    if (currentStep < stepCount
                        && !EikthyrSummonZdoState.HasTriggeredStep(c, currentStep))
                    {
                        // Marked before summoning, so a summon skipped by the cap or a missing
                        // prefab still uses up the step.
                        EikthyrSummonZdoState.MarkTriggeredStep(c, currentStep);
                        // The label shows the step's lower bound; step 2 of 4 shows as ~50%.
                        float hpPct = (float)currentStep / stepCount * 100f;
                        Plugin.Log.LogInfo($"[EikthyrSummon] 체력 단계 트리거: {hpRatio:P0} → 단계 {currentStep}/{stepCount}");
                        EikthyrSummonHelper.TrySummon(c, $"체력 ~{hpPct:F0}% 단계");
                    }
                }

                // ── 스페셜 소환 트리거 (한 번만 발사) — ZDO 확정 후 1회만 발사
                if (EikthyrSummonConfig.SpecialSummonEnabled.Value
                    && !EikthyrSummonZdoState.IsSpecialTriggered(c))
                {
                    float hpPct = hpRatio * 100f;
                    // Fires on the first tick with health at or below the threshold; the flag on
                    // the record keeps it to once per boss record, even when ownership changes.
                    if (hpPct <= EikthyrSummonConfig.SpecialSummonHealthThreshold.Value)
                    {
                        EikthyrSummonZdoState.MarkSpecialTriggered(c);
                        Plugin.Log.LogInfo($"[SpecialSummon] 스페셜 소환 발동! 체력 {hpPct:F1}% / " +
                            $"{EikthyrSummonConfig.SpecialSummonPrefab.Value} x{EikthyrSummonConfig.SpecialSummonCount.Value}");
                        EikthyrSummonHelper.TrySpecialSummon(c);
                    }
                }

                // ── 타이머 트리거 ─────────────────────────────────────────────
                if (mode != SummonTriggerMode.Health)
                {
                    float now      = Time.time;
                    float interval = EikthyrSummonConfig.TimerInterval.Value;
                    // The timer starts at the first tick after the grace, so the first timer
                    // summon comes one interval after about spawn + 3 seconds.
                    if (!state.TimerInitialized)
                    {
                        // 스폰 유예(3초) 이후 첫 틱에서 타이머 시작점을 기록.
                        state.TimerInitialized = true;
                        state.LastTimerSummon = now;
                    }
                    else if (now - state.LastTimerSummon >= interval)
                    {
                        // The timer restarts from this moment even if TrySummon then skips because
                        // of the cap; since it lives only in memory, a new owner starts it over.
                        state.LastTimerSummon = now;
                        Plugin.Log.LogInfo($"[EikthyrSummon] 타이머 트리거 ({interval}초 경과)");
                        EikthyrSummonHelper.TrySummon(c, $"타이머 {interval}초");
                    }
                }
            }
        }
    }

    /// <summary>에이크쉬르 소환 공용 헬퍼.
    /// 타이머 트리거와 HP 단계 트리거 양쪽에서 호출하므로 카운트 체크를 한 곳에 집중.</summary>
    internal static class EikthyrSummonHelper
    {
        private const string BossName = "Eikthyr";
        private const float NearRadius = 50f;

        /// <summary>보스 사망 또는 플레이어 사망 시 소환된 몬스터 제거</summary>
        public static void DespawnSummons(string reason)
        {
            // Nothing is removed while there is no scene instance.
            if (ZNetScene.instance == null) return;

            string prefab        = EikthyrSummonConfig.SummonPrefab.Value;
            string specialPrefab = EikthyrSummonConfig.SpecialSummonPrefab.Value;

            int count = 0;
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                string name = Utils.GetPrefabName(c.gameObject);
                // Matching is by prefab name alone, so every living character of either prefab is
                // removed, wherever it is and whoever spawned it.
                if (name != prefab && name != specialPrefab) continue;

                // Only the owner removes the networked record, so a summon another client spawned
                // is claimed first; otherwise only the local copy would go and it would come back.
                c.GetComponent<ZNetView>()?.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                c.gameObject.SetActive(false);
                count++;
            }

            if (count > 0)
                Plugin.Log.LogInfo($"[EikthyrSummon] 소환 몬스터 {count}마리 제거 완료 ({reason})");
        }

        public static bool ShouldProcess(Character c)
        {
            if (!c.IsOwner()) return false;
            if (c.IsDead())   return false;
            if (Utils.GetPrefabName(c.gameObject) != BossName) return false;
            return true;
        }

        public static void TrySummon(Character boss, string reason)
        {
            if (ZNetScene.instance == null) return;

            string prefab    = EikthyrSummonConfig.SummonPrefab.Value;
            int    count     = Mathf.Max(1, EikthyrSummonConfig.SummonCount.Value);
            int    level     = Mathf.Clamp(EikthyrSummonConfig.SummonLevel.Value, 1, 5);
            // Config values are clamped: at least one summon, a level from 1 to 5, and a cap of at
            // least one.
            int    maxTotal  = Mathf.Max(1, EikthyrSummonConfig.MaxTotalSummons.Value);

            // The cap counts only living regular summons within 50 units of the boss; special
            // summons and farther ones are not counted.
            int existing = CountNearby(boss.transform.position, prefab, NearRadius);
            if (existing >= maxTotal)
            {
                Plugin.Log.LogInfo($"[EikthyrSummon] 소환 생략 - 최대 수 초과 ({existing}/{maxTotal}) [{reason}]");
                return;
            }

            // Example: cap 5, 3 nearby and count 4 give min(4, 2) = 2 spawns.
            int spawnCount = Mathf.Min(count, maxTotal - existing);
            GameObject summonPrefab = ZNetScene.instance.GetPrefab(prefab);
            if (summonPrefab == null)
            {
                Plugin.Log.LogError($"[EikthyrSummon] 프리팹 '{prefab}'을 찾을 수 없음");
                return;
            }

            Vector3 bossPos = boss.transform.position;
            for (int i = 0; i < spawnCount; i++)
            {
                // Spreads spawns evenly on a 5-unit ring; with 2 spawns the angles are 0° and
                // 180°, placing them 5 units ahead and behind along z, and a single spawn goes at
                // +z.
                float angle = (spawnCount > 1 ? 360f / spawnCount * i : 0f) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Sin(angle) * 5f, 0f, Mathf.Cos(angle) * 5f);
                SpawnMonster(summonPrefab, bossPos + offset, level);
            }

            Plugin.Log.LogInfo($"[EikthyrSummon] {prefab} x{spawnCount} (Lv.{level}) 소환 완료 [{reason}]");
        }

        /// <summary>스페셜 소환 전용. maxTotal 무시하고 지정 수량만큼 소환.</summary>
        public static void TrySpecialSummon(Character boss)
        {
            if (ZNetScene.instance == null) return;

            string prefab  = EikthyrSummonConfig.SpecialSummonPrefab.Value;
            int    count   = Mathf.Max(1, EikthyrSummonConfig.SpecialSummonCount.Value);
            // Same clamps as the regular summon, but with no cap and no nearby count.
            int    level   = Mathf.Clamp(EikthyrSummonConfig.SpecialSummonLevel.Value, 1, 5);

            GameObject summonPrefab = ZNetScene.instance.GetPrefab(prefab);
            if (summonPrefab == null)
            {
                Plugin.Log.LogError($"[SpecialSummon] 프리팹 '{prefab}'을 찾을 수 없음");
                return;
            }

            string vfxPrefab = EikthyrSummonConfig.SpecialSummonVfxPrefab.Value;
            // The effect plays at the boss only when a VFX prefab name is configured.
            if (!string.IsNullOrEmpty(vfxPrefab))
                BossVFXManager.PlayGlobal(vfxPrefab, boss.transform.position, 5f);

            Vector3 bossPos = boss.transform.position;
            for (int i = 0; i < count; i++)
            {
                float angle = (count > 1 ? 360f / count * i : 0f) * Mathf.Deg2Rad;
                // The ring radius here is 6, one unit wider than for regular summons.
                Vector3 offset = new Vector3(Mathf.Sin(angle) * 6f, 0f, Mathf.Cos(angle) * 6f);
                SpawnMonster(summonPrefab, bossPos + offset, level);
            }

            Plugin.Log.LogInfo($"[SpecialSummon] {prefab} x{count} (Lv.{level}) 스페셜 소환 완료");
        }

        /// <summary>몬스터를 스폰하고 레벨을 설정하며 드랍을 제거한다. CLLC/vanilla 이원화 분기의 유일한 위치.</summary>
        private static void SpawnMonster(GameObject prefab, Vector3 pos, int level)
        {
            GameObject obj = Object.Instantiate(prefab, pos, Quaternion.identity);
            if (obj == null) return;

            Character c = obj.GetComponent<Character>();
            if (c == null) return;

            if (EikthyrSummonConfig.UseCLLC.Value)
                ApplyCLLCLevel(obj, c, level);
            else
                c.SetLevel(level);

            // The drop list is emptied so summons leave no loot; a prefab without CharacterDrop is
            // skipped by the null-conditional.
            obj.GetComponent<CharacterDrop>()?.m_drops.Clear();
        }

        private static void ApplyCLLCLevel(GameObject obj, Character c, int level)
        {
            // CreatureLevel 컴포넌트의 Level 프로퍼티가 있으면 reflection으로 설정, 없으면 vanilla 폴백.
            Component creatureLevel = obj.GetComponent("CreatureLevel");
            if (creatureLevel != null)
            {
                var prop = creatureLevel.GetType().GetProperty("Level");
                if (prop != null)
                {
                    // The level is passed as a boxed int, so the reflected property must accept an
                    // int.
                    prop.SetValue(creatureLevel, level);
                    Plugin.Log.LogInfo($"[EikthyrSummon] CLLC 레벨 {level} 적용");
                    return;
                }
            }
            c.SetLevel(level);
        }

        private static int CountNearby(Vector3 center, string prefabName, float radius)
        {
            int count = 0;
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != prefabName) continue;
                if (Vector3.Distance(c.transform.position, center) <= radius) count++;
            }
            return count;
        }
    }

    /// <summary>플레이어 사망 시 에이크쉬르 소환 몬스터 전체 제거.
    /// 소유자 클라이언트에서만 DespawnSummons를 호출한다.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathDespawnSummonsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the dying player's own client despawns, so a single death does not start
            // removal on every peer.
            if (!__instance.IsOwner()) return;
            EikthyrSummonHelper.DespawnSummons("플레이어 사망");
        }
    }

    /// <summary>에이크쉬르 사망 시 소환몹 일괄 제거 + 데이터 초기화.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class EikthyrDeathResetPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "Eikthyr") return;
            // Clears only the in-memory tracker; the step and special flags on the boss's network
            // record are left as they are.
            EikthyrSummonState.Remove(__instance.GetInstanceID());
            Plugin.Log.LogInfo("[EikthyrSummon] 에이크쉬르 사망 → 소환 데이터 초기화 (재도전 가능)");

            // Removal is deferred through a coroutine on the plugin instance, which must exist
            // when the boss dies.
            Plugin.Instance.StartCoroutine(DespawnAfterFrames());
        }

        private static IEnumerator DespawnAfterFrames()
        {
            yield return null;
            yield return null;
            // Runs two frames after the death callback rather than inside it.
            EikthyrSummonHelper.DespawnSummons("에이크쉬르 사망");
        }
    }
}
