/*
 * Turns a boss during a beam attack so its shots sweep toward the nearest living player.
 * StartSession records one Session per boss, keyed by the boss GameObject's instance ID, but only
 * on the owning client and only when a living player exists. Each LateTick call then re-aims every
 * active session, and it drops any session whose boss is gone, dead or past its timeout.
 * TryEndSessionNow lets the fire-rate patch close a session as soon as the burst sequence
 * completes or stops. Ending a session always puts back the rotation saved at start.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthBeamHandler
    {
        private const string PREFAB = "GoblinKing";
        /// <summary>
        /// Seconds added to the attack's unchanged fire time before a session ends on its own, in
        /// case neither the completion signal nor the stop signal arrives.
        /// </summary>
        private const float SafetyTimeoutBuffer = 1.5f;

        /// <summary>
        /// Keyed by GameObject instance ID, so a second start for the same boss is ignored while a
        /// session is running.
        /// </summary>
        private static readonly Dictionary<int, Session> s_sessions = new Dictionary<int, Session>();

        private sealed class Session
        {
            public Character Boss;
            /// <summary>
            /// Fixed at start, at the configured height above the boss; tracking and re-targeting
            /// measure from here even if the boss moves.
            /// </summary>
            public Vector3 Origin;
            /// <summary>
            /// Tracked direction, kept flat and unit length; wobble is added only to the displayed
            /// rotation and is never stored here.
            /// </summary>
            public Vector3 CurrentAimDir;
            public Player Target;
            public Quaternion OriginalRotation;
            public float StartTime;
            public float SafetyTimeout;
        }

        public static void LateTick()
        {
            if (s_sessions.Count == 0) return;

            float now = Time.time;
            // Created only when a session ends, because entries cannot be removed from s_sessions
            // while it is being iterated.
            List<int> toRemove = null;

            foreach (var kvp in s_sessions)
            {
                Session s = kvp.Value;
                Character boss = s.Boss;

                string endReason = null;
                if (boss == null)
                    endReason = "dragon=null";
                else if (boss.IsDead())
                    endReason = "IsDead";
                else if (now - s.StartTime >= s.SafetyTimeout)
                    endReason = "안전타임아웃(버스트완료 신호 미도달)";

                if (endReason != null)
                {
                    FinishSession(s, endReason);
                    (toRemove ?? (toRemove = new List<int>())).Add(kvp.Key);
                    continue;
                }
                ComputeAndApplyAim(s, now);
            }

            if (toRemove != null)
            {
                foreach (int id in toRemove) s_sessions.Remove(id);
            }
        }

        /// <summary>
        /// Ends the session at once and removes it; does nothing for a null boss or one without a
        /// session, so a repeated call has no effect.
        /// </summary>
        public static void TryEndSessionNow(Character boss, string reason)
        {
            if (boss == null) return;
            int id = boss.gameObject.GetInstanceID();
            if (!s_sessions.TryGetValue(id, out Session s)) return;
            FinishSession(s, reason);
            s_sessions.Remove(id);
        }

        private static void FinishSession(Session session, string reason)
        {
            if (session.Boss != null)
                session.Boss.transform.rotation = session.OriginalRotation;
            Plugin.Log.LogInfo($"[GoblinKing:빔] 세션 종료 — 사유={reason}");
        }

        public static void StartSession(Character boss, float vanillaTotalFireTime)
        {
            // Only the owner steers, so clients that don't own the boss never start a session.
            if (!boss.IsOwner()) return;

            int id = boss.gameObject.GetInstanceID();
            if (s_sessions.ContainsKey(id)) return;

            Player initialTarget = FindClosestPlayer(boss.transform.position);
            // With no living player no session starts, and the attack keeps the boss's normal
            // facing.
            if (initialTarget == null) return;

            Vector3 origin = boss.transform.position + Vector3.up * YagluthConfig.BeamHeight.Value;
            Vector3 aimDir = initialTarget.transform.position - origin;
            // Height is dropped so the aim is horizontal. If the player stands almost directly
            // above or below the origin, the boss's forward is used instead of normalizing a
            // near-zero vector.
            aimDir.y = 0f;
            if (aimDir.sqrMagnitude < 0.001f) aimDir = boss.transform.forward;
            aimDir.Normalize();

            // SafetyTimeout example: a fire time of 2 s gives max(0.5, 2) + 1.5 = 3.5 s; a fire
            // time of 0.2 s is raised to 0.5, giving 2 s.
            s_sessions[id] = new Session
            {
                Boss = boss,
                Origin = origin,
                CurrentAimDir = aimDir,
                Target = initialTarget,
                OriginalRotation = boss.transform.rotation,
                StartTime = Time.time,
                SafetyTimeout = Mathf.Max(0.5f, vanillaTotalFireTime) + SafetyTimeoutBuffer,
            };
            Plugin.Log.LogInfo(
                $"[{PREFAB}:빔] 세션 시작 — 대상={initialTarget.GetPlayerName()}, 원점={origin:F1}, " +
                $"추적속도={YagluthConfig.BeamTrackingRotSpeed.Value}°/s, 흔들림={YagluthConfig.BeamWobbleAngle.Value}°/{YagluthConfig.BeamWobblePeriod.Value}s, " +
                $"안전타임아웃={vanillaTotalFireTime + SafetyTimeoutBuffer:F1}s");
        }

        private static void ComputeAndApplyAim(Session session, float now)
        {
            // A missing or dead target is replaced by the nearest living player from the fixed
            // origin; if none remains, the aim stops turning but the wobble goes on.
            if (session.Target == null || session.Target.IsDead())
            {
                session.Target = FindClosestPlayer(session.Origin);
            }

            // ① 타겟 추적 — 저장된 "의도 방향"을 회전 속도 한도 안에서만 회전시킨다.
            if (session.Target != null)
            {
                Vector3 toTarget = session.Target.transform.position - session.Origin;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude >= 0.001f)
                {
                    toTarget.Normalize();
                    // Per-call turn limit is degrees per second times deltaTime, e.g. 90°/s at
                    // 0.02 s gives 1.8° (about 0.031 rad), so a fast-moving player can outrun the
                    // beam.
                    float maxRad = YagluthConfig.BeamTrackingRotSpeed.Value * Mathf.Deg2Rad * Time.deltaTime;
                    session.CurrentAimDir = Vector3.RotateTowards(session.CurrentAimDir, toTarget, maxRad, 0f).normalized;
                }
            }

            // ② 흔들림은 Transform에만 적용한다 — CurrentAimDir을 건드리지 않는다.
            float elapsed = now - session.StartTime;
            float period = Mathf.Max(0.05f, YagluthConfig.BeamWobblePeriod.Value);
            // With a period of 2 s and an angle of 10°, elapsed 0.5 s gives +10°, 1 s gives 0° and
            // 1.5 s gives -10°. The period floor of 0.05 s keeps the division away from zero.
            float wobbleAngle = Mathf.Sin(elapsed / period * Mathf.PI * 2f) * YagluthConfig.BeamWobbleAngle.Value;

            Vector3 displayed = Quaternion.AngleAxis(wobbleAngle, Vector3.up) * session.CurrentAimDir;
            // Yaw-only rotation: displayed is horizontal and up stays world up.
            session.Boss.transform.rotation = Quaternion.LookRotation(displayed, Vector3.up);
        }

        /// <summary>
        /// Linear scan that skips null or dead players and returns null when none are alive; on a
        /// tie the first player found is kept.
        /// </summary>
        private static Player FindClosestPlayer(Vector3 origin)
        {
            Player best = null;
            float bestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }
    }
}
