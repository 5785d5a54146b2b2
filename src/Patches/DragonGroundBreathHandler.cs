/*
 * Runs the dragon's ground breath as a multi-hit attack. StartSession, on the owner only, fixes a
 * raised origin and a horizontal facing at the moment the breath begins. Tick then ends each
 * session on death, takeoff or timeout, and otherwise deals a frost and blunt hit every
 * GroundBreathTickInterval to living players inside a cone from that fixed origin. Only the first
 * tick carries push force. LogOriginalDamageOnce is a separate diagnostic that reports the
 * attack's own weapon damage.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 지상 브레스 다단히트 세션 관리 — 시작 시점에 고정한 원점/방향의 원뿔 범위 안 플레이어에게
    /// 일정 간격으로 피해를 준다.
    /// </summary>
    internal static class DragonGroundBreathHandler
    {
        /// <summary>드래곤별 브레스 세션 상태.</summary>
        private sealed class Session
        {
            public Character Dragon;
            public float NextTick;
            /// <summary>
            /// True until the first tick has run; DoTickHit reads it to decide whether hits push.
            /// </summary>
            public bool FirstTick;
            public float StartTime;
            public int TickCount;

            /// <summary>브레스 시작 시점 고정 원점(시전자에게 따라붙지 않도록).</summary>
            public Vector3 StartOrigin;
            /// <summary>브레스 시작 시점 고정 전방(옆/뒤로 회전해도 중심선 이탈 없도록).</summary>
            public Vector3 StartForward;

            // 진단용 누적 카운터(세션 종료 로그에 사용).
            public int TotalHits;
            public float TotalDamageAttempted;
        }

        /// <summary>
        /// Sessions keyed by dragon GameObject instance ID, so a dragon has at most one active
        /// breath.
        /// </summary>
        private static readonly Dictionary<int, Session> s_activeSessions = new Dictionary<int, Session>();
        private static readonly HashSet<Attack> s_loggedOriginalDamage = new HashSet<Attack>();
        private static readonly FieldInfo s_weaponField = AccessTools.Field(typeof(Attack), "m_weapon");

        /// <summary>활성 세션의 틱/종료를 처리함.</summary>
        public static void Tick()
        {
            if (s_activeSessions.Count == 0) return;

            float now = Time.time;
            List<int> expired = null;

            foreach (var kv in s_activeSessions)
            {
                var session = kv.Value;
                var dragon = session.Dragon;

                // 1) 종료 조건 판정 — 사유를 남기고 세션을 종료 목록에 넣음.
                string terminateReason = null;
                if (dragon == null)
                {
                    terminateReason = $"dragon=null";
                }
                else if (dragon.IsDead())
                {
                    terminateReason = "IsDead";
                }
                else if (dragon.IsFlying())
                {
                    terminateReason = "IsFlying";
                }
                else if (now - session.StartTime >= ModerConfig.GroundBreathDuration.Value)
                {
                    terminateReason = "DurationExpired";
                }

                if (terminateReason != null)
                {
                    Plugin.Log.LogInfo(
                        $"[Dragon:지상브레스] 세션 종료 — 사유={terminateReason}, " +
                        $"틱 {session.TickCount}회 적용, 명중 {session.TotalHits}회, " +
                        $"시도 데미지 합계 {session.TotalDamageAttempted:F0}, " +
                        $"경과={now - session.StartTime:F2}s");
                    (expired ?? (expired = new List<int>())).Add(kv.Key);
                    // Keys are collected and removed after the loop, because removing entries from
                    // a Dictionary while enumerating it throws.
                    continue;
                }

                // 2) 틱 간격이 되면 세션 시작 시점 고정값(StartOrigin/StartForward) 기준으로 판정.
                if (now < session.NextTick) continue;

                // The first tick comes on the first Tick after start, because NextTick begins at
                // StartTime, and later ticks are spaced from the actual tick time. Example:
                // duration 3 s and interval 0.5 s give ticks near 0, 0.5 … 2.5, about six, since
                // the duration check runs before the tick.
                DoTickHit(dragon, session);
                session.TickCount++;
                session.FirstTick = false;
                session.NextTick = now + ModerConfig.GroundBreathTickInterval.Value;
            }

            if (expired != null)
            {
                foreach (int id in expired) s_activeSessions.Remove(id);
            }
        }

        /// <summary>지상 브레스 발동 시 새 세션을 시작함. owner 전용.</summary>
        public static void StartSession(Character dragon)
        {
            if (!dragon.IsOwner()) return;

            int dragonId = dragon.gameObject.GetInstanceID();
            // A breath started while one is active is ignored, and the running session keeps its
            // origin and direction.
            if (s_activeSessions.ContainsKey(dragonId)) return;

            // 원점 = 드래곤 위치에서 ModerConfig.GroundBreathHeight만큼 위.
            // 전방 = 브레스 발동 시점 캐릭터 방향(transform.forward)의 수평 성분.
            Vector3 origin = dragon.transform.position + Vector3.up * ModerConfig.GroundBreathHeight.Value;
            Vector3 forward = dragon.transform.forward;
            forward.y = 0f;
            // The fallback keeps the unflattened forward, y included.
            if (forward.sqrMagnitude < 0.001f) forward = dragon.transform.forward; // 폴백: 드물게 수직에 가까울 때
            else forward.Normalize();

            s_activeSessions[dragonId] = new Session
            {
                Dragon = dragon,
                NextTick = Time.time,
                FirstTick = true,
                StartTime = Time.time,
                TickCount = 0,
                StartOrigin = origin,
                StartForward = forward,
                TotalHits = 0,
                TotalDamageAttempted = 0f
            };

            Plugin.Log.LogInfo(
                $"[Dragon:지상브레스] 다단히트 세션 시작 (범위={ModerConfig.GroundBreathRange.Value}m / " +
                $"각도={ModerConfig.GroundBreathAngle.Value}° / 틱간격={ModerConfig.GroundBreathTickInterval.Value}s / " +
                $"지속시간={ModerConfig.GroundBreathDuration.Value}s / 고정원점={origin:F1} / 고정방향={forward:F2})");
        }

        /// <summary>
        /// 진단용 — 공격별로 한 번만 원본 Attack.m_weapon.GetDamage().GetTotalDamage()를 로그로 남김.
        /// </summary>
        public static void LogOriginalDamageOnce(Attack attack)
        {
            // HashSet.Add returns false for an attack already logged, so each Attack instance is
            // reported once; the set keeps a reference to every logged attack.
            if (!s_loggedOriginalDamage.Add(attack)) return;

            // Reads the private m_weapon field by reflection. A missing field or a null value only
            // logs that the damage could not be read.
            var weapon = s_weaponField?.GetValue(attack) as ItemDrop.ItemData;
            if (weapon == null)
            {
                Plugin.Log.LogInfo("[지상브레스:원본데미지] m_weapon 접근 실패 — 확인 불가");
                return;
            }

            float total = weapon.GetDamage().GetTotalDamage();
            Plugin.Log.LogInfo($"[지상브레스:원본데미지] vanilla 단발 기준 데미지(레벨/스킬 배율 적용 전) = {total:F1}");
        }

        private static void DoTickHit(Character dragon, Session session)
        {
            bool isFirstTick = session.FirstTick;
            Vector3 origin = session.StartOrigin;
            Vector3 forward = session.StartForward;
            float range = ModerConfig.GroundBreathRange.Value;
            float halfAngle = ModerConfig.GroundBreathAngle.Value * 0.5f;

            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;

                Vector3 delta = player.transform.position - origin; // 원점→대상 차이
                if (delta.magnitude > range) continue; // 반경 체크는 3D magnitude 그대로

                Vector3 toPlayerFlat = delta;
                toPlayerFlat.y = 0f;
                // A player almost directly above or below the origin has no horizontal direction
                // and is skipped.
                if (toPlayerFlat.sqrMagnitude < 0.001f) continue;

                // The angle in degrees between the fixed forward and the flat direction.
                // GroundBreathAngle 60 gives halfAngle 30, so a player 20° off the centerline is
                // hit and one 40° off is not.
                float angle = Vector3.Angle(forward, toPlayerFlat.normalized);
                if (angle > halfAngle) continue;

                var hit = new HitData();
                hit.m_damage.m_frost = ModerConfig.GroundBreathDamageFrost.Value;
                hit.m_damage.m_blunt = ModerConfig.GroundBreathDamageBlunt.Value;
                // The hit direction is the full 3D vector from the raised origin, unlike the
                // flattened vector used for the cone test.
                hit.m_dir = (player.transform.position - origin).normalized;
                hit.m_point = player.transform.position + Vector3.up;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_hitType = HitData.HitType.EnemyHit;

                // 넉백은 첫 틱에만 적용.
                hit.m_staggerMultiplier = ModerConfig.GroundBreathStaggerMult.Value;
                hit.m_pushForce = isFirstTick ? ModerConfig.GroundBreathPushForce.Value : 0f;

                hit.SetAttacker(dragon);

                player.Damage(hit);
                session.TotalHits++;
                // Adds the configured frost and blunt for every hit, not the damage actually dealt
                // after blocking or resistances.
                session.TotalDamageAttempted += ModerConfig.GroundBreathDamageFrost.Value + ModerConfig.GroundBreathDamageBlunt.Value;
            }
        }
    }
}
