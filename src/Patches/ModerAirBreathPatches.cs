/*
 * Makes the flying boss breathe a timed frost-and-blunt cone in front of it while airborne. Each
 * projectile set up by the "Dragon" prefab requests a breath. FireBreath checks the boss is alive,
 * flying and locally owned, then the cooldown and an HP gate, and stores a session keyed by the
 * boss's instance ID. Sessions advance only while Tick is called repeatedly; Tick also drives
 * BossPhaseMessageHandler. Each due tick hits every living player inside the cone and range, and
 * the first tick spawns a visual effect. A session ends when the boss is gone, dead or landed, or
 * when its duration runs out.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Dragon 공중 전방위 브레스 트리거
    ///
    /// Dragon이 발사한 투사체의 Setup 직후 공중 브레스 발동을 시도한다.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    public static class DragonIceProjectileBreathTrigger
    {
        /// <summary>
        /// Runs for every projectile, so a volley asks several times. The active-session and
        /// cooldown checks stop the repeats.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Projectile __instance, Character owner)
        {
            if (owner == null)
                return;
            if (Utils.GetPrefabName(owner.gameObject) != "Dragon")
                return;

            ModerAirBreathHandler.FireBreath(owner);
        }
    }

    /// <summary>
    /// 「공중 전방위 브레스」처리기 - 전방 원뿔 범위 다단히트 피해
    /// </summary>
    internal static class ModerAirBreathHandler
    {
        // 보스별 마지막 브레스 사용 시간 (gameObject.GetInstanceID() 기준 쿨타임)
        private static readonly Dictionary<int, float> s_lastBreathTime = new Dictionary<int, float>();

        // 보스별 활성 브레스 세션 (gameObject.GetInstanceID() 기준 중복 방지)
        private static readonly Dictionary<int, Session> s_activeSessions = new Dictionary<int, Session>();

        /// <summary>
        /// Per-breath state. StartForward is fixed for the whole breath, and the hit and damage
        /// totals are only used for logging.
        /// </summary>
        private sealed class Session
        {
            public Character Dragon;
            public float NextTick;
            public bool FirstTick;
            public float StartTime;
            public int TickCount;
            public Vector3 StartForward;
            public int TotalHits;
            public float TotalDamageAttempted;
        }

        /// <summary>
        /// Entry point to call repeatedly. It runs the phase message handler first, then advances
        /// breath sessions.
        /// </summary>
        public static void Tick()
        {
            BossPhaseMessageHandler.Tick();
            TickSessions();
        }

        // ---- 다단히트 틱 진행 + 종료 판정 ----
        private static void TickSessions()
        {
            if (s_activeSessions.Count == 0) return;

            float now = Time.time;
            List<int> removeKeys = null;

            // Keys to remove are collected and removed after the loop, because a Dictionary can't
            // change while it is being enumerated.
            foreach (var kvp in s_activeSessions)
            {
                var session = kvp.Value;
                Character dragon = session.Dragon;

                // 종료 사유 판정 (사유별로 로그)
                string terminateReason = null;
                // Duration is measured from the session start. With duration 3 and interval 0.5,
                // hits land near 0, 0.5, … 2.5 (about six ticks), depending on frame timing.
                if (dragon == null) terminateReason = "dragon=null";
                else if (dragon.IsDead()) terminateReason = "IsDead";
                else if (!dragon.IsFlying()) terminateReason = "IsFlying=false(착지)";
                else if (now - session.StartTime >= ModerConfig.AirBreathDuration.Value) terminateReason = "DurationExpired";

                if (terminateReason != null)
                {
                    Plugin.Log.LogInfo($"[Dragon:공중브레스] 세션 종료 — 사유={terminateReason}, " +
                        $"틱 {session.TickCount}회 적용, 명중 {session.TotalHits}회, " +
                        $"시도 데미지 합계 {session.TotalDamageAttempted:F0}, " +
                        $"경과={now - session.StartTime:F2}s");

                    if (removeKeys == null) removeKeys = new List<int>();
                    removeKeys.Add(kvp.Key);
                    continue;
                }

                // NextTick is set from the current time, not from the scheduled time. Late frames
                // therefore push later ticks back instead of catching up.
                if (now >= session.NextTick)
                {
                    DoTickHit(dragon, session);
                    session.TickCount++;
                    session.FirstTick = false; // VFX는 첫 틱에만 출력
                    session.NextTick = now + ModerConfig.AirBreathTickInterval.Value;
                }
            }

            if (removeKeys != null)
                foreach (int key in removeKeys)
                    s_activeSessions.Remove(key);
        }

        public static void FireBreath(Character dragon)
        {
            if (dragon == null || dragon.IsDead()) return;
            // 활성화 조건 A — Config 마스터 스위치
            if (!ModerConfig.AirBreathEnabled.Value) return;
            // 활성화 조건 B — 공중(비행 중)
            if (!dragon.IsFlying()) return;
            // 활성화 조건 C — Owner(호스트)만 피해 처리
            if (!dragon.IsOwner()) return;
            // 활성화 조건 D — 지면 위 최소 고도 (낮게 나는 중에는 공중 브레스 없음)
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(dragon.transform.position, out float ground, 1000))
            {
                float altitude = dragon.transform.position.y - ground;
                if (altitude < ModerConfig.AirBreathMinAltitude.Value)
                {
                    Plugin.Log.LogDebug($"[Dragon:공중브레스] 고도 미달 ({altitude:F1}m / {ModerConfig.AirBreathMinAltitude.Value}m) → 스킵");
                    return;
                }
            }

            // 쿨타임 검사 (인스턴스별로 추적)
            int instanceId = dragon.gameObject.GetInstanceID();
            // A second breath for the same boss is refused while one is still running.
            if (s_activeSessions.ContainsKey(instanceId)) return;
            float t = Time.time;
            float cd = ModerConfig.AirBreathCooldown.Value;
            // The cooldown counts from the start of the last breath, not its end. A value of zero
            // or less disables it.
            if (cd > 0f && s_lastBreathTime.TryGetValue(instanceId, out float lastTime) && (t - lastTime) < cd)
            {
                Plugin.Log.LogDebug($"[Dragon:공중브레스] 쿨타임 중 ({t - lastTime:F1}s / {cd}s) → 스킵");
                return;
            }


            // HP 구간 발동 검사
            float maxHp = dragon.GetMaxHealth();
            // When max health is zero or below, the HP gate is skipped and the breath goes ahead.
            if (maxHp > 0f)
            {
                float hpPercent = dragon.GetHealth() / maxHp * 100f;
                // HPThresholdLatchState decides, under the key "moder_airbreath", from the current
                // percentage and the threshold. A false result returns before the cooldown is
                // stamped.
                if (!HPThresholdLatchState.HasReached(dragon, "moder_airbreath", hpPercent, ModerConfig.AirBreathHPThreshold.Value)) return;
            }

            // 브레스 방향을 시작 시점 정면으로 고정 (턴/이동 무시)
            Vector3 frozenForward = dragon.transform.forward;
            frozenForward.y = 0f;
            // Facing straight up or down leaves no horizontal part, so the unflattened forward is
            // kept.
            if (frozenForward.sqrMagnitude < 0.001f)
                frozenForward = dragon.transform.forward;
            else
                frozenForward.Normalize();

            s_lastBreathTime[instanceId] = t;
            // NextTick equals the start time, so the first hit lands on the very next Tick.
            s_activeSessions[instanceId] = new Session
            {
                Dragon = dragon,
                NextTick = t,
                FirstTick = true,
                StartTime = t,
                TickCount = 0,
                StartForward = frozenForward,
                TotalHits = 0,
                TotalDamageAttempted = 0f
            };
            Plugin.Log.LogInfo($"[Dragon:공중브레스] 다단히트 세션 시작 (범위={ModerConfig.AirBreathRange.Value}m / " +
                $"각도={ModerConfig.AirBreathAngle.Value}° / 틱간격={ModerConfig.AirBreathTickInterval.Value}s / " +
                $"지속시간={ModerConfig.AirBreathDuration.Value}s / 고정방향={frozenForward:F2})");
        }

        private static void DoTickHit(Character dragon, Session session)
        {
            // 첫 틱에만 VFX 출력. 나머지 틱은 피해만.
            bool isFirstTick = session.FirstTick;
            // The origin follows the boss each tick while the aim stays frozen.
            Vector3 origin = dragon.transform.position;
            Vector3 forward = session.StartForward;

            float range = ModerConfig.AirBreathRange.Value;
            float halfAngle = ModerConfig.AirBreathAngle.Value * 0.5f;

            // VFX 방향 기준이 될 첫 명중 대상
            Player primaryTarget = null;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;

                Vector3 toPlayer = player.transform.position - origin;
                float dist = toPlayer.magnitude;
                // Range uses full 3D distance, but the angle uses only the flattened direction, so
                // the cone is a horizontal sector at any height within range.
                if (dist > range) continue;

                Vector3 toPlayerFlat = toPlayer;
                toPlayerFlat.y = 0f;
                // A player directly above or below has no horizontal direction and is never hit.
                if (toPlayerFlat.sqrMagnitude < 0.001f) continue;

                float angle = Vector3.Angle(forward, toPlayerFlat.normalized);
                // Example: AirBreathAngle 60 gives a half-angle of 30, so a player 40° off the
                // frozen facing is missed.
                if (angle > halfAngle) continue;

                HitData hit = new HitData();
                hit.m_damage.m_frost = ModerConfig.AirBreathDamageFrost.Value;
                hit.m_damage.m_blunt = ModerConfig.AirBreathDamageBlunt.Value;
                hit.m_dir            = toPlayer.normalized;
                hit.m_point          = player.transform.position + Vector3.up;
                hit.m_dodgeable      = true;
                hit.m_blockable      = true;
                hit.m_hitType        = HitData.HitType.EnemyHit;
                hit.m_staggerMultiplier = ModerConfig.AirBreathStaggerMult.Value;
                hit.SetAttacker(dragon);

                player.Damage(hit);

                session.TotalHits++;
                // Adds the configured values, not the damage the player actually lost.
                session.TotalDamageAttempted += ModerConfig.AirBreathDamageFrost.Value + ModerConfig.AirBreathDamageBlunt.Value;

                if (primaryTarget == null)
                    primaryTarget = player;
            }

            // VFX: 첫 틱에만 보스 정면
            if (isFirstTick)
            {
                string vfxName = ModerConfig.AirBreathVFX.Value;
                if (!string.IsNullOrEmpty(vfxName))
                {
                    // The effect aims at the first player hit, in 3D, or else at the boss's
                    // current facing, not the frozen one.
                    Vector3 dir = primaryTarget != null
                        ? (primaryTarget.transform.position - origin).normalized
                        : dragon.transform.forward;

                    // Placed 4 m along that direction and 1.5 m up. If it spawns, it is destroyed
                    // after 5 seconds.
                    Vector3 vfxPos = origin + dir * 4.0f + Vector3.up * 1.5f;
                    GameObject vfxInstance = BossVFXManager.SpawnSafe(vfxName, vfxPos, Quaternion.LookRotation(dir));
                    if (vfxInstance != null) UnityEngine.Object.Destroy(vfxInstance, 5f);
                }
            }
        }
    }
}
