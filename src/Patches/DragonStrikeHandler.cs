/*
 * Adds shockwaves when a dragon lands or takes off. A per-update postfix watches each dragon's
 * flying and on-ground flags: a change in the flying flag arms a transition, and the shockwave
 * fires once ground contact actually begins or ends. The dragon's owner then broadcasts an
 * expanding ring to every client through a routed RPC, spawns an impact effect locally, and runs a
 * coroutine whose hit radius grows in step with the ring, striking each player at most once. The
 * RPC is registered from the ZNet and ZNetScene Awake patches, or lazily on first use.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    public static class DragonFlyingStateSnapshot
    {
        private const float MaxArmedWaitSeconds = 3f;

        /// <summary>
        /// Last observed flying and on-ground flags per dragon GameObject, compared on every fixed
        /// update to detect changes.
        /// </summary>
        private static readonly Dictionary<int, bool> s_prevFlying = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_prevOnGround = new Dictionary<int, bool>();
        /// <summary>
        /// Pending transitions with the time they were armed. An entry exists only between the
        /// flying-flag change and its firing, cancellation or timeout.
        /// </summary>
        private static readonly Dictionary<int, ArmedTransition> s_armedLanding = new Dictionary<int, ArmedTransition>();
        private static readonly Dictionary<int, ArmedTransition> s_armedTakeoff = new Dictionary<int, ArmedTransition>();

        private struct ArmedTransition { public float ArmedAt; }

        // 비행 상태 전환을 감지해 대기(armed) 상태로 두고, 실제 접지/이탈이 확인되면 충격파를 발동한다.
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "Dragon") return;

            int id = __instance.gameObject.GetInstanceID();
            bool flying = __instance.IsFlying();
            bool onGround = __instance.IsOnGround();

            // The first update for a dragon only records a baseline, so a dragon first seen
            // already on the ground or in the air does not fire.
            if (!s_prevFlying.ContainsKey(id))
            {
                s_prevFlying[id] = flying;
                s_prevOnGround[id] = onGround;
                return;
            }

            bool wasFlying = s_prevFlying[id];
            bool wasOnGround = s_prevOnGround[id];

            // Landing is checked below in the same update it is armed, so it fires at once if
            // ground contact begins in that very frame.
            if (wasFlying && !flying)
                s_armedLanding[id] = new ArmedTransition { ArmedAt = Time.time };

            if (s_armedLanding.TryGetValue(id, out ArmedTransition landing))
            {
                // Taking off again cancels the landing. After MaxArmedWaitSeconds (3 s) without
                // contact it is dropped with a warning; otherwise it fires on the update where
                // IsOnGround turns from false to true.
                if (flying)
                {
                    s_armedLanding.Remove(id);
                }
                else if (Time.time - landing.ArmedAt > MaxArmedWaitSeconds)
                {
                    s_armedLanding.Remove(id);
                    Plugin.Log.LogWarning($"[Dragon:충격파] 착지 armed 타임아웃({MaxArmedWaitSeconds}s) — 접지 감지 실패, 발동 취소");
                }
                else if (!wasOnGround && onGround)
                {
                    s_armedLanding.Remove(id);
                    DragonStrikeHandler.TriggerLandingShockwave(__instance, __instance.transform.position);
                }
            }

            // Takeoff mirrors landing. It is armed when IsFlying turns on, fires when IsOnGround
            // turns from true to false, and is cancelled by landing or after 3 s.
            if (!wasFlying && flying)
                s_armedTakeoff[id] = new ArmedTransition { ArmedAt = Time.time };

            if (s_armedTakeoff.TryGetValue(id, out ArmedTransition takeoff))
            {
                if (!flying)
                {
                    s_armedTakeoff.Remove(id);
                }
                else if (Time.time - takeoff.ArmedAt > MaxArmedWaitSeconds)
                {
                    s_armedTakeoff.Remove(id);
                    Plugin.Log.LogWarning($"[Dragon:충격파] 이륙 armed 타임아웃({MaxArmedWaitSeconds}s) — 이탈 감지 실패, 발동 취소");
                }
                else if (wasOnGround && !onGround)
                {
                    s_armedTakeoff.Remove(id);
                    DragonStrikeHandler.TriggerTakeoffShockwave(__instance, __instance.transform.position);
                }
            }

            // The flags are stored last, so every check above compares against the previous
            // update.
            s_prevFlying[id] = flying;
            s_prevOnGround[id] = onGround;
        }
    }

    internal static class ModerDragonStrikeRing
    {
        private const string Rpc = "BossAdd_ModerStrikeRing";
        /// <summary>The routed RPC instance the handler is on; a new network session brings a new one.</summary>
        private static ZRoutedRpc s_registeredOn;

        public static void RegisterRpc()
        {
            // Registration happens once per routed RPC instance. While ZRoutedRpc.instance is null
            // it is skipped, and PlayGlobal or the Awake patches retry later.
            if (s_registeredOn == ZRoutedRpc.instance) return;
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<Vector3, float, float>(Rpc, (_, pos, radius, duration) =>
            {
                ExpandingRingVFX.Create(pos, radius, RingColor, duration, 0f);
            });
            s_registeredOn = ZRoutedRpc.instance;
        }

        public static void PlayGlobal(Vector3 pos, float radius, float duration)
        {
            if (ZRoutedRpc.instance == null) return;
            // Lazy registration covers a broadcast that arrives before either Awake patch managed
            // to register.
            if (s_registeredOn != ZRoutedRpc.instance) RegisterRpc();
            if (s_registeredOn != ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pos, radius, duration);
        }

        private static readonly Color RingColor = new Color(0.4f, 0.85f, 1f, 1f);
    }

    /// <summary>
    /// Both Awake patches attempt registration, so whichever network object appears first with a
    /// routed RPC instance succeeds. The s_registeredOn guard turns later calls on that instance into
    /// no-ops.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ModerDragonStrikeRing_ZNetPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            ModerDragonStrikeRing.RegisterRpc();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ModerDragonStrikeRing_ZNetScenePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            ModerDragonStrikeRing.RegisterRpc();
        }
    }

    internal static class DragonStrikeHandler
    {
        // 진단 로그 1회 가드(세션 단위).
        private static bool s_particleScalingLogged;

        internal static void TriggerLandingShockwave(Character dragon, Vector3 pos)
        {
            if (!ModerConfig.StrikeEnabled.Value) return;
            TriggerShockwave(dragon, pos);
        }

        internal static void TriggerTakeoffShockwave(Character dragon, Vector3 pos)
        {
            if (!ModerConfig.StrikeEnabled.Value) return;
            if (!ModerConfig.StrikeTakeoffEnabled.Value) return;
            TriggerShockwave(dragon, pos);
        }

        /// <summary>
        /// 확산 링 재생, 착지 VFX 생성, 링 반경에 맞춘 피격 판정 시작. owner 전용.
        /// </summary>
        private static void TriggerShockwave(Character dragon, Vector3 pos)
        {
            // Only the dragon's owner continues, so the ring broadcast and hit judgment start from
            // a single client even though the postfix runs wherever the dragon updates.
            if (!dragon.IsOwner()) return;

            float radius = ModerConfig.StrikeRadius.Value;
            float duration = ModerConfig.StrikeExpandDuration.Value;

            // The ring reaches every client through the RPC, while the impact effect below is
            // spawned only on this client.
            ModerDragonStrikeRing.PlayGlobal(pos, radius, duration);
            SpawnImpactVFX(pos);

            Plugin.Instance.StartCoroutine(RunStrikeJudgment(dragon, pos, radius, duration));
        }

        private static void SpawnImpactVFX(Vector3 pos)
        {
            string prefab = ModerConfig.StrikeImpactVFX.Value;
            if (string.IsNullOrEmpty(prefab)) return;

            GameObject go = BossVFXManager.SpawnSafe(prefab, pos, Quaternion.identity);
            if (go == null)
            {
                Plugin.Log.LogWarning($"[Dragon:충격파] 착지 VFX 프리팹 '{prefab}' 없음 — 스킵");
                return;
            }

            float s = ModerConfig.StrikeImpactVFXScale.Value;
            // Scaling is skipped for values that are zero, negative or approximately 1. The
            // diagnostic log runs before the loop, so it records the prefab's own scaling modes
            // before they are switched to Hierarchy.
            if (s > 0f && !Mathf.Approximately(s, 1f))
            {
                LogParticleScalingModeOnce(go);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                go.transform.localScale *= s;
            }

            Object.Destroy(go, 5f);
        }

        /// <summary>
        /// 최초 한 번만(세션당) 프리팹의 ParticleSystem scalingMode를 로그로 남김(진단용).
        /// ParticleSystem이 없으면 그 점도 로그에 남김.
        /// </summary>
        private static void LogParticleScalingModeOnce(GameObject go)
        {
            // The flag is set before logging, so only the first resized impact of the session is
            // described, even when it has no particle systems.
            if (s_particleScalingLogged) return;
            s_particleScalingLogged = true;

            var pss = go.GetComponentsInChildren<ParticleSystem>(true);
            if (pss.Length == 0)
            {
                Plugin.Log.LogInfo($"[Dragon:충격파:VFX진단] ParticleSystem 없음 — 메시/스프라이트 기반 VFX로 추정");
                return;
            }

            var sb = new System.Text.StringBuilder($"[Dragon:충격파:VFX진단] ParticleSystem {pss.Length}개 — ");
            foreach (var ps in pss)
            {
                var main = ps.main;
                sb.Append($"[{ps.gameObject.name}] scalingMode={main.scalingMode}, " +
                    $"startSize={main.startSize.constant:F2}, startSizeMultiplier={main.startSizeMultiplier:F2} / ");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Grows the hit radius each frame through ExpandingRingVFX.GetRadiusAtTime, with the same
        /// radius, duration and zero delay as the broadcast ring, so damage reaches players as the
        /// visible ring does. A duration of zero or less ends at once with no hits, and the
        /// coroutine stops early if the dragon is destroyed or dies.
        /// </summary>
        private static IEnumerator RunStrikeJudgment(Character dragon, Vector3 center, float radius, float duration)
        {
            // Player IDs already handled by this shockwave, so each player is resolved at most
            // once per shockwave.
            var resolved = new HashSet<long>();
            float elapsed = 0f;

            while (elapsed < duration)
            {
                if (dragon == null || dragon.IsDead()) yield break;

                elapsed += Time.deltaTime;
                float currentRadius = ExpandingRingVFX.GetRadiusAtTime(elapsed, duration, radius, 0f);

                ResolveReachedPlayers(dragon, center, currentRadius, resolved);
                yield return null;
            }
        }

        private static void ResolveReachedPlayers(Character dragon, Vector3 center, float currentRadius, HashSet<long> resolved)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                long id = p.GetPlayerID();
                if (resolved.Contains(id)) continue;

                float dist = Vector3.Distance(p.transform.position, center);
                // The test compares distance with the current radius, so any unresolved player
                // inside the covered disc is hit. That includes one who walks in after the ring
                // front has passed, until the duration ends.
                if (currentRadius < dist) continue;

                // The ID is recorded before the hit is applied. A player who is dodge-invincible
                // when reached is skipped by ApplyStrikeHit and never hit by this shockwave.
                resolved.Add(id);
                ApplyStrikeHit(dragon, p, center);
            }
        }

        private static void ApplyStrikeHit(Character dragon, Player p, Vector3 center)
        {
            if (p.IsDodgeInvincible()) return;

            Vector3 dir = p.transform.position - center;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : p.transform.forward;

            var hit = new HitData();
            hit.m_damage.m_blunt = ModerConfig.StrikeDamageBlunt.Value;
            hit.m_dir = dir;
            hit.m_point = p.transform.position + Vector3.up;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_pushForce = ModerConfig.StrikePushForce.Value;
            hit.m_staggerMultiplier = ModerConfig.StrikeStaggerMult.Value;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(dragon);

            p.Damage(hit);

            // Launch velocity is horizontal push plus vertical lift: push 10 and lift 5 give
            // dir*10 + (0, 5, 0). It goes through BossVFXManager.ForceJumpPlayer on top of the
            // hit's own push force, and is skipped when both values are zero or less.
            float up = ModerConfig.StrikePushForceY.Value;
            if (ModerConfig.StrikePushForce.Value > 0f || up > 0f)
            {
                Vector3 velocity = dir * ModerConfig.StrikePushForce.Value + Vector3.up * up;
                BossVFXManager.ForceJumpPlayer(p, velocity);
            }
        }
    }
}
