/*
 * Casts the dragon's fear roar. When the taunt animation trigger fires, or when grounded players
 * stay out of melee range for too long, it snapshots the positions of living players near the
 * dragon and shows a center message. After a configured delay it drops lightning, a resized stomp
 * effect and a damaging hit on each snapshot. DragonFearDetectPatch feeds OnFear from the
 * animation trigger, and DragonFearMeleeKitingHandler.Tick fires that trigger itself. Both paths
 * share the HP check in IsHpEligible and the per-dragon cooldown in s_lastCastTime, which keeps
 * one roar from being cast twice.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using bossadd;
using UnityEngine;

namespace bossadd.Patches
{
    public static class DragonFearHandler
    {
        private const string ImpactVfxLightning = "lightningAOE"; // 최후 맨몸 낙뢰(기존)
        private const string ImpactVfxStomp = "fx_eikthyr_stomp"; // 피어 착지 충격 예고
        private const float VfxLifetime = 5f;
        // AnimEvent/애니메이션 상태 이중 감지 등으로 인한 재진입 방지용 공용 쿨타임.
        private const float MinReTriggerGap = 2f;
        // MeasureHorizontalRadius 측정값의 정상 범위.
        private const float StompMinSaneRadius = 0.05f;
        private const float StompMaxSaneRadius = 100f;
        /// <summary>측정 대상에서 제외할 renderer 최대 오프셋(m).</summary>
        private const float StompMaxOffsetFromSpawn = 20f;
        /// <summary>
        /// Last cast time per dragon, keyed by the Character component's instance ID. Only OnFear
        /// reads and writes it, to enforce MinReTriggerGap.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastCastTime = new Dictionary<int, float>();

        /// <summary>
        /// HP 임계치 통과 여부를 래치로 판정.
        /// </summary>
        internal static bool IsHpEligible(Character dragon, out float hpPct)
        {
            // Health as a percentage: 300 of 1000 gives 30, and zero max health gives 0 rather
            // than a division by zero. Eligibility itself is decided by HPThresholdLatchState
            // under the key "moder_fear".
            hpPct = dragon.GetMaxHealth() > 0f ? (dragon.GetHealth() / dragon.GetMaxHealth()) * 100f : 0f;
            return HPThresholdLatchState.HasReached(dragon, "moder_fear", hpPct, ModerConfig.FearHPThreshold.Value);
        }

        public static void OnFear(Character dragon)
        {
            if (!ModerConfig.FearEnabled.Value) return;

            float hp;
            if (!IsHpEligible(dragon, out hp)) return;

            int id   = dragon.GetInstanceID();
            float now = Time.time;

            // The cooldown is stamped before the player scan, so a roar that finds nobody in range
            // still blocks another cast for MinReTriggerGap seconds.
            if (s_lastCastTime.TryGetValue(id, out float last) && now - last < MinReTriggerGap) return;
            s_lastCastTime[id] = now;

            float radius = ModerConfig.FearTargetRadius.Value;
            Vector3 dragonPos = dragon.transform.position;

            // Positions are copied at the warning, so the strike lands where players stood when
            // the roar began, and anyone who moves away during FearDelay avoids it.
            var snapshots = new List<Vector3>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (Vector3.Distance(dragonPos, p.transform.position) > radius) continue;
                snapshots.Add(p.transform.position);
            }

            if (snapshots.Count == 0) return;

            Plugin.Instance.StartCoroutine(DelayedLightning(dragon, snapshots));

            if (!string.IsNullOrEmpty(ModerConfig.FearMessage.Value))
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, ModerConfig.FearMessage.Value);

            Plugin.Log.LogInfo($"[Dragon:피어] 낙뢰 예고 — HP:{hp:F0}%, 대상 {snapshots.Count}명, " +
                               $"{ModerConfig.FearDelay.Value:F1}s 후 발동");
        }

        // 예고 시점이 아니라 "발동 시점"의 드래곤이 살아있는지를 본다 — 드래곤이 도중에 사망하면 낙뢰 전체를 건너뛴다.
        // (dragon이 이미 파괴된 상태에서 StrikeArea로 넘어가면 Unity destroyed-object "fake null" 접근이
        // MissingReferenceException으로 코루틴을 조용히 죽여버렸음.)
        private static IEnumerator DelayedLightning(Character dragon, List<Vector3> snapshots)
        {
            float delay = ModerConfig.FearDelay.Value;
            if (delay > 0f) yield return new WaitForSeconds(delay);

            if (dragon == null || dragon.IsDead()) yield break;

            // Each snapshot gets its own strike, so a player within FearImpactRadius of two
            // snapshots is hit once for each.
            foreach (Vector3 pos in snapshots)
            {
                SpawnVFX(ImpactVfxLightning, pos);
                SpawnStompVFX(pos);
                StrikeArea(dragon, pos);
            }
        }

        /// <summary>
        /// Hits every living player within FearImpactRadius of center with blockable, dodgeable
        /// lightning and pierce damage credited to the dragon. The hit also carries the shock
        /// status effect hash when DragonFearShockStatusEffectSetup.Instance exists.
        /// </summary>
        private static void StrikeArea(Character dragon, Vector3 center)
        {
            float radius = ModerConfig.FearImpactRadius.Value;
            StatusEffect sfxPrefab = DragonFearShockStatusEffectSetup.Instance;

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (Vector3.Distance(p.transform.position, center) > radius) continue;

                Vector3 dir = (p.transform.position - center);
                dir.y = 0;
                // The push is horizontal and points away from the strike point. A player standing
                // almost exactly on the center (squared length at most 0.001) is pushed along
                // their own facing instead of along a zero vector.
                dir = dir.sqrMagnitude > 0.001f ? dir.normalized : p.transform.forward;

                var hit = new HitData();
                hit.m_damage.m_lightning = ModerConfig.FearDamageLightning.Value;
                hit.m_damage.m_pierce    = ModerConfig.FearDamagePierce.Value;
                hit.m_point          = p.transform.position + Vector3.up;
                hit.m_dir            = dir;
                hit.m_blockable      = true;
                hit.m_dodgeable      = true;
                hit.m_pushForce      = ModerConfig.FearPushForce.Value;
                hit.m_staggerMultiplier = ModerConfig.FearStaggerMult.Value;
                hit.m_hitType        = HitData.HitType.EnemyHit;

                if (sfxPrefab != null)
                    hit.m_statusEffectHash = sfxPrefab.NameHash();

                hit.SetAttacker(dragon);
                p.Damage(hit);
            }
        }

        private static void SpawnVFX(string prefabName, Vector3 pos)
        {
            GameObject go = BossVFXManager.SpawnSafe(prefabName, pos, Quaternion.identity);
            if (go == null) return;
            Object.Destroy(go, VfxLifetime);
        }

        private static void SpawnStompVFX(Vector3 pos)
        {
            GameObject go = BossVFXManager.SpawnSafe(ImpactVfxStomp, pos, Quaternion.identity);
            if (go == null) return;
            Object.Destroy(go, VfxLifetime);
            // Removal is scheduled before the resize starts, so the effect still disappears after
            // VfxLifetime if the resize coroutine stops early.
            Plugin.Instance.StartCoroutine(ApplyStompScaleNextFrame(go, pos));
        }

        /// <summary>
        /// 생성 직후에는 렌더러 범위가 아직 정확하지 않을 수 있어 1프레임 뒤에 반경을 측정하고 스케일을 맞춘다.
        /// </summary>
        private static IEnumerator ApplyStompScaleNextFrame(GameObject go, Vector3 pos)
        {
            yield return null;
            if (go == null) yield break;

            float baseRadius = MeasureHorizontalRadius(go, pos);
            float targetRadius = ModerConfig.FearImpactRadius.Value;

            // A zero from MeasureHorizontalRadius, meaning no renderer was counted, also falls
            // below the minimum and leaves the effect at its prefab size.
            if (baseRadius < StompMinSaneRadius || baseRadius > StompMaxSaneRadius)
            {
                Plugin.Log.LogWarning($"[Dragon:피어] {ImpactVfxStomp} 반경 측정값 비정상({baseRadius:F2}m, " +
                    $"정상범위 {StompMinSaneRadius}~{StompMaxSaneRadius}m) — 스케일 조정 스킵, 기본 크기로 재생");
                yield break;
            }

            // Example: a measured radius of 2 m, FearImpactRadius of 6 m and multiplier 1 give
            // scale 3, so the visible stomp matches the damage radius used by StrikeArea.
            float scale = (targetRadius / baseRadius) * ModerConfig.FearImpactVFXScaleMultiplier.Value;
            var pss = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in pss)
            {
                var main = ps.main;
                // Hierarchy mode makes each particle system follow the transform scale applied
                // below. Otherwise particles may keep their own size while only the object grows.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            go.transform.localScale *= scale;
            Plugin.Log.LogInfo($"[Dragon:피어] {ImpactVfxStomp} 크기 조절 — 기준반경(1프레임 뒤 실측)={baseRadius:F2}m " +
                $"→ 목표(FearImpactRadius)={targetRadius:F1}m × 보정배율={ModerConfig.FearImpactVFXScaleMultiplier.Value:F2} " +
                $"= 최종 scale={scale:F2}");
        }

        /// <summary>
        /// renderer.bounds 합집합의 수평(XZ) extents를 반경으로 쓴다. 자식 renderer가 있으면 자식만, 없으면 루트까지 포함하며,
        /// 생성 위치에서 너무 멀리 떨어진 renderer는 제외한다.
        /// </summary>
        private static float MeasureHorizontalRadius(GameObject go, Vector3 expectedPos)
        {
            // The true argument includes inactive children. Every renderer is written to the
            // breakdown log with its offset and whether it was counted.
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return 0f;

            var breakdown = new System.Text.StringBuilder(
                $"[Dragon:피어:VFX측정breakdown] {ImpactVfxStomp} renderer {renderers.Length}개 — ");
            Bounds? child = null;
            Bounds? all = null;
            foreach (var r in renderers)
            {
                Bounds b = r.bounds;
                float offset = Vector3.Distance(b.center, expectedPos);
                float radiusXZ = Mathf.Max(b.extents.x, b.extents.z);
                // A renderer whose bounds center lies more than StompMaxOffsetFromSpawn (20 m)
                // from the spawn point is left out of both unions but still listed in the log.
                bool counted = offset <= StompMaxOffsetFromSpawn;
                bool isRoot = r.gameObject == go;

                breakdown.Append($"[{r.gameObject.name}({r.GetType().Name}){(isRoot ? "<루트>" : "")} " +
                    $"offset={offset:F2}m extentsXZ={radiusXZ:F2}m " +
                    $"{(counted ? "포함" : "제외(오프셋초과)")}] ");

                if (!counted) continue;
                all = all.HasValue ? Encapsulate(all.Value, b) : b;
                if (!isRoot)
                    child = child.HasValue ? Encapsulate(child.Value, b) : b;
            }

            // Child bounds win whenever any child renderer was counted, and the root's bounds are
            // used only when it is the sole counted renderer. The result is the larger horizontal
            // half-size: extents (3, 1, 2) give 3.
            Bounds? chosen = child ?? all;
            breakdown.Append(child.HasValue ? "(자식만 사용)" : "(자식 없어 루트 포함 폴백)");
            Plugin.Log.LogInfo(breakdown.ToString());

            if (!chosen.HasValue) return 0f;
            return Mathf.Max(chosen.Value.extents.x, chosen.Value.extents.z);
        }

        /// <summary>
        /// Bounds is a struct and Nullable.Value returns a copy, so the merged copy must be
        /// returned for the caller to store it.
        /// </summary>
        private static Bounds Encapsulate(Bounds a, Bounds b)
        {
            a.Encapsulate(b);
            return a;
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
    public static class DragonFearDetectPatch
    {
        /// <summary>
        /// Runs after every animation trigger. Only "attack_taunt" on a character whose prefab name
        /// is "Dragon" reaches OnFear, which then applies its own config, HP and cooldown checks.
        /// </summary>
        private static void Postfix(ZSyncAnimation __instance, string name)
        {
            if (name != "attack_taunt") return;

            Character c = __instance.GetComponentInParent<Character>();
            if (c == null || Utils.GetPrefabName(c.gameObject) != "Dragon") return;

            DragonFearHandler.OnFear(c);
        }
    }

    /// <summary>
    /// Forces a roar on a grounded, owned, HP-eligible dragon that has gone FearNoMeleeCastInterval
    /// seconds without any living player within FearMeleeRangeThreshold.
    /// </summary>
    public static class DragonFearMeleeKitingHandler
    {
        /// <summary>
        /// Last time each dragon counted as in contact, keyed by its GameObject instance ID. It is
        /// also reset while the dragon flies and after each forced cast.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastMeleeContactTime = new Dictionary<int, float>();
        private static readonly System.Reflection.FieldInfo s_zanimField = AccessTools.Field(typeof(Character), "m_zanim");

        public static void Tick()
        {
            if (!ModerConfig.FearEnabled.Value) return;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "Dragon") continue;
                if (!c.IsOwner()) continue;
                if (!DragonFearHandler.IsHpEligible(c, out float hp)) continue;

                int id = c.gameObject.GetInstanceID();
                float now = Time.time;

                if (c.IsFlying())
                {
                    // 비행 중에는 카운터를 항상 리셋 — 지상에서의 플레이어 근접 여부만 기준.
                    s_lastMeleeContactTime[id] = now;
                    continue;
                }

                float range = ModerConfig.FearMeleeRangeThreshold.Value;
                bool nearPlayer = false;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    if (Vector3.Distance(p.transform.position, c.transform.position) <= range)
                    {
                        nearPlayer = true;
                        break;
                    }
                }

                // The first time a dragon is seen, its timer starts now instead of counting as an
                // immediate kiting case.
                if (nearPlayer || !s_lastMeleeContactTime.ContainsKey(id))
                {
                    s_lastMeleeContactTime[id] = now;
                    continue;
                }

                float sinceContact = now - s_lastMeleeContactTime[id];
                // Example: with an interval of 10 s and the last contact at t=50, the roar is
                // forced on the first tick at or after t=60 if nobody came within range.
                if (sinceContact < ModerConfig.FearNoMeleeCastInterval.Value) continue;

                s_lastMeleeContactTime[id] = now;
                Plugin.Log.LogInfo($"[Dragon:피어] 근접 회피(카이팅) 감지 — {sinceContact:F1}s간 근접 플레이어 없음, 강제 발동");

                var zanim = s_zanimField?.GetValue(c) as ZSyncAnimation;
                // Setting the trigger plays the roar animation and also passes through
                // DragonFearDetectPatch, which calls OnFear. The direct call below then falls
                // inside MinReTriggerGap and is ignored, so it casts by itself only when zanim is
                // null.
                if (zanim != null) zanim.SetTrigger("attack_taunt");
                DragonFearHandler.OnFear(c);
            }
        }
    }
}
