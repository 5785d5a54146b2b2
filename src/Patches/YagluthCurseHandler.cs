/*
 * Runs the curse ring on the client that owns the boss. It throttles triggers, can delay the
 * spawn, and broadcasts the ring visual. Then, every frame, it finds the players the growing edge
 * has just swept over and hits each of them at most once. The judgment uses the same radius curve
 * as the visual, so hits line up with the drawn edge. Players already inside the start radius are
 * never hit by that ring. Each hit goes through the normal damage path and carries the curse
 * status effect hash, so rolls, jumps and blocks all interact with it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthCurseHandler
    {
        /// <summary>
        /// This is the minimum number of seconds between two rings. s_lastTrigger is static, so the
        /// gap is shared by every boss, and it starts at -999 so the first trigger always passes.
        /// </summary>
        private const float MinReTriggerGap = 2f;
        private static float s_lastTrigger = -999f;

        /// <summary>
        /// Returns true only when the curse effect exists and the player's SEMan currently has it.
        /// A null player, a missing effect or a missing SEMan all give false.
        /// </summary>
        public static bool HasCurse(Player p)
        {
            var se = YagluthCurseStatusEffectSetup.Instance;
            if (se == null || p == null) return false;
            return p.GetSEMan()?.HaveStatusEffect(se.NameHash()) ?? false;
        }

        /// <summary>
        /// These are the layers that the jump-avoid raycast treats as ground.
        /// </summary>
        private static readonly int s_groundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid");

        public static void TriggerCurseRing(Character yagluth, Vector3 pos)
        {
            // Only the owner runs the ring, so judgment and hits happen once instead of once per
            // client.
            if (!yagluth.IsOwner()) return;

            float now = Time.time;
            // For example, a trigger at 10.0s followed by one at 11.5s gives a gap of 1.5 < 2, so
            // the second is skipped; a trigger at 12.0s would pass.
            if (now - s_lastTrigger < MinReTriggerGap) return;
            s_lastTrigger = now;

            float spawnDelay = YagluthConfig.CurseRingSpawnDelay.Value;
            if (spawnDelay <= 0f)
            {
                SpawnRing(yagluth, pos);
            }
            else
            {
                // Coroutines run on the plugin instance because this class is static.
                Plugin.Instance.StartCoroutine(DelayedSpawnRing(yagluth, pos, spawnDelay));
            }
        }

        private static System.Collections.IEnumerator DelayedSpawnRing(
            Character yagluth, Vector3 pos, float delay)
        {
            yield return new WaitForSeconds(delay);
            // If the boss died or was destroyed during the delay, no ring spawns.
            if (yagluth == null || yagluth.IsDead()) yield break;
            SpawnRing(yagluth, pos);
        }

        private static void SpawnRing(Character yagluth, Vector3 pos)
        {
            float startRadius = YagluthConfig.CurseRingStartRadius.Value;
            // Forces the ring to grow by at least 0.1. For example, start 5 with a configured
            // radius of 3 gives a max of 5.1.
            float maxRadius = Mathf.Max(YagluthConfig.CurseRingRadius.Value, startRadius + 0.1f);
            float duration = YagluthConfig.CurseRingExpandDuration.Value;
            YagluthCurseRingVFX.PlayGlobal(pos, maxRadius, duration, startRadius);
            Plugin.Instance.StartCoroutine(RunRingJudgment(yagluth, pos, startRadius, maxRadius, duration));
            Plugin.Log.LogInfo($"[GoblinKing:탈력] 저주 링 발동 — 시작반경={startRadius}m, 최대반경={maxRadius}m, 확산={duration}s");
        }

        private static System.Collections.IEnumerator RunRingJudgment(
            Character yagluth, Vector3 center, float startRadius, float maxRadius, float duration)
        {
            // Snapshot taken at spawn time. Players within startRadius are excluded for the whole
            // ring, and everyone else gets a starting distance for the crossing test.
            var excluded = new HashSet<long>();
            var prevDist = new Dictionary<long, float>();
            var candidates = Player.GetAllPlayers();
            for (int i = 0; i < candidates.Count; i++)
            {
                var p = candidates[i];
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, center);
                if (d <= startRadius) excluded.Add(p.GetPlayerID());
                else prevDist[p.GetPlayerID()] = d;
            }

            var resolved = new HashSet<long>();
            float elapsed = 0f;
            float prevRadius = startRadius;
            while (elapsed < duration)
            {
                // Boss death stops the judgment early, but clients still play out the visual they
                // already received.
                if (yagluth == null || yagluth.IsDead()) yield break;

                elapsed += Time.deltaTime;
                float currentRadius = ExpandingRingVFX.GetRadiusAtTime(
                    elapsed, duration, maxRadius, startRadius);

                ResolveCrossingPlayers(yagluth, center, prevRadius, currentRadius, prevDist, resolved, excluded);

                prevRadius = currentRadius;
                yield return null;
            }
        }

        /// <summary>
        /// A hit counts when the player was outside the previous frame's radius and is inside the
        /// current one, meaning the edge passed them between frames. For example, prevRadius 6 and
        /// currentRadius 7 with oldDist 6.5 and curDist 6.8 is a hit. A player who stays inside
        /// never triggers again.
        /// </summary>
        private static void ResolveCrossingPlayers(
            Character yagluth, Vector3 center,
            float prevRadius, float currentRadius,
            Dictionary<long, float> prevDist,
            HashSet<long> resolved, HashSet<long> excluded)
        {
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null) continue;
                if (p.IsDead()) continue;
                long id = p.GetPlayerID();
                if (excluded.Contains(id)) continue;
                if (resolved.Contains(id)) continue;

                float curDist = Vector3.Distance(p.transform.position, center);
                // A player with no recorded distance, such as one who appeared after spawn, uses
                // the current distance as the old one. That player is hit only if they stand
                // exactly between prevRadius and currentRadius.
                float oldDist = prevDist.TryGetValue(id, out var od) ? od : curDist;
                bool wasOutside = oldDist > prevRadius;
                bool nowInside = curDist <= currentRadius;

                if (wasOutside && nowInside)
                {
                    // The player is marked resolved before the hit, so a roll or jump dodge also
                    // uses up that player's single chance for this ring.
                    resolved.Add(id);
                    ApplyCurseHit(yagluth, p);
                }

                // The distance is updated every frame so the next crossing test compares
                // consecutive frames.
                prevDist[id] = curDist;
            }
        }

        /// <summary>
        /// Casts a ray down from 0.1 above the feet for up to 100 units and reports a jump when the
        /// ground is at least the threshold below that origin. A threshold of zero or less disables
        /// this. Because of the 0.1 offset, a threshold of 1.0 means the feet are 0.9 above ground.
        /// </summary>
        private static bool IsJumpAvoiding(Player p)
        {
            float threshold = YagluthConfig.CurseJumpAvoidHeight.Value;
            if (threshold <= 0f) return false;
            Vector3 origin = p.transform.position + Vector3.up * 0.1f;
            if (Physics.Raycast(origin, Vector3.down, out var hit, 100f, s_groundMask))
            {
                if (origin.y - hit.point.y >= threshold)
                    return true;
            }
            return false;
        }

        private static void ApplyCurseHit(Character yagluth, Player p)
        {
            // Only roll invincibility at the moment the edge passes counts as a dodge.
            if (p.IsDodgeInvincible())
            {
                Plugin.Log.LogInfo($"[GoblinKing:탈력] {p.GetPlayerName()} 구르기 회피 성공");
                return;
            }
            if (IsJumpAvoiding(p))
            {
                Plugin.Log.LogInfo($"[GoblinKing:탈력] {p.GetPlayerName()} 점프 회피 성공");
                return;
            }

            var se = YagluthCurseStatusEffectSetup.Instance;
            if (se == null) return;

            Vector3 dir = p.transform.position - yagluth.transform.position;
            dir.y = 0;
            // The direction is flattened to horizontal. If the player stands on the boss's
            // position, it falls back to the player's forward direction.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : p.transform.forward;

            var hit = new HitData();
            hit.m_damage.m_blunt = YagluthConfig.CurseBonusDamage.Value;
            hit.m_dir = dir;
            hit.m_point = p.transform.position + Vector3.up;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            // Push and stagger are zero, so the hit delivers only damage and the curse effect,
            // which the regular damage path applies from m_statusEffectHash.
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_statusEffectHash = se.NameHash();
            hit.SetAttacker(yagluth);

            p.Damage(hit);
        }
    }
}
