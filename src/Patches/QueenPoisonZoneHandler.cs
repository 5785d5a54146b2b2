/*
 * Leaves a trail of poison zones behind the moving Seeker Queen and damages players who stand in
 * them. Tick runs every frame: first it expires zones and applies tick damage, then it measures
 * how far the queen has moved since the last zone and adds a new zone each time she covers
 * PoisonMoveInterval units. All zones sit in one static list. SpawnZone keeps the list within
 * PoisonMaxZones by evicting the zone that expires first, and OnQueenDeath clears everything. Only
 * one queen is followed, the first living SeekerQueen that FindQueen returns.
 */
using System.Collections.Generic;
using UnityEngine;

// SeekerQueen: 따라다니는 독 장판

namespace bossadd.Patches
{
    // 더 퀸이 이동하며 지나간 자리에 독 장판을 생성하고 범위 내 유저에게 지속 데미지를 준다.
    internal static class QueenPoisonZoneHandler
    {
        // ─── 장판 데이터 ─────────────────────────────────────────────────────

        private class PoisonZone
        {
            /// <summary>
            /// Zone center; damage checks use the straight 3D distance from this point.
            /// </summary>
            public Vector3    position;
            public float      expireTime;
            /// <summary>
            /// Set to the spawn time, so the first damage comes one tick interval after the zone
            /// appears.
            /// </summary>
            public float      lastTickTime;
            public GameObject vfxObject;
        }

        private static readonly List<PoisonZone> s_zones    = new List<PoisonZone>();
        /// <summary>
        /// Where the last zone was spawned, or where the queen stood when tracking (re)started.
        /// </summary>
        private static Vector3  s_lastSpawnPos = Vector3.zero;
        /// <summary>
        /// False means the next Tick that finds a queen records a baseline instead of spawning.
        /// </summary>
        private static bool     s_initialized  = false;
        /// <summary>
        /// Makes the candidate-name log print once per queen life; it is reset on her death.
        /// </summary>
        private static bool     s_vfxScanned   = false;

        // ─── 매 프레임 호출 ──────────────────────────────────────────────────

        public static void Tick()
        {
            if (!QueenConfig.PoisonEnabled.Value) return;

            float now = Time.time;

            // 장판 갱신: 틱 피해 + 만료 제거
            float radius   = QueenConfig.PoisonRadius.Value;
            float dmgPerTick = QueenConfig.PoisonDamagePerTick.Value;
            float tickInt  = QueenConfig.PoisonTickInterval.Value;

            Character queen = FindQueen();

            // The loop runs backward so RemoveAt does not skip the next zone.
            for (int i = s_zones.Count - 1; i >= 0; i--)
            {
                PoisonZone zone = s_zones[i];

                // 만료 → 정리
                if (now >= zone.expireTime)
                {
                    if (zone.vfxObject != null) Object.Destroy(zone.vfxObject);
                    s_zones.RemoveAt(i);
                    continue;
                }

                // 틱 간격 확인 후 범위 내 플레이어에게 독 피해
                if (now < zone.lastTickTime + tickInt) continue;
                zone.lastTickTime = now;

                // Each client hits only its own player, so a player in a zone takes one tick
                // whatever the number of clients running this.
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead()) continue;
                if (Vector3.Distance(zone.position, player.transform.position) > radius) continue;

                HitData hit = new HitData();
                hit.m_damage.m_poison = dmgPerTick;
                hit.m_point           = player.transform.position;
                hit.m_dir             = Vector3.up;
                // queen may be null when no living queen is found; zones keep ticking either way.
                hit.SetAttacker(queen);
                player.Damage(hit);
            }

            // 이동 감지 → 새 장판 생성
            // Without a queen no new zones appear, but existing ones keep dealing damage until
            // they expire, and the baseline is reset.
            if (queen == null) { s_initialized = false; return; }

            Vector3 currentPos = queen.transform.position;

            if (!s_vfxScanned && ZNetScene.instance != null)
            {
                s_vfxScanned = true;
                ScanPoisonVFX();
            }

            // The first frame with a queen only records her position, so no zone spawns at her
            // starting point.
            if (!s_initialized)
            {
                s_lastSpawnPos = currentPos;
                s_initialized  = true;
                return;
            }

            float moveInterval = QueenConfig.PoisonMoveInterval.Value;

            // With an interval of 3, a zone appears once the queen is 3 units from the last spawn
            // point; vertical movement counts too.
            if (Vector3.Distance(currentPos, s_lastSpawnPos) < moveInterval) return;

            s_lastSpawnPos = currentPos;
            SpawnZone(currentPos, now);
        }

        // ─── 장판 생성 ───────────────────────────────────────────────────────

        private static void SpawnZone(Vector3 pos, float now)
        {
            // 최대 수 제한 — 초과 시 가장 오래된 장판 제거
            int maxZones = QueenConfig.PoisonMaxZones.Value;
            // The evicted zone has the earliest expiry, which is the oldest zone while
            // PoisonDuration stays unchanged.
            if (s_zones.Count >= maxZones)
            {
                int oldest = 0;
                for (int i = 1; i < s_zones.Count; i++)
                    if (s_zones[i].expireTime < s_zones[oldest].expireTime) oldest = i;
                if (s_zones[oldest].vfxObject != null)
                    Object.Destroy(s_zones[oldest].vfxObject);
                s_zones.RemoveAt(oldest);
            }

            // VFX 인스턴스화
            GameObject vfxObject = null;
            string vfxName = QueenConfig.PoisonVFX.Value;
            if (!string.IsNullOrEmpty(vfxName))
            {
                vfxObject = BossVFXManager.SpawnSafe(vfxName, pos, Quaternion.identity);
                if (vfxObject != null)
                {
                    float vfxScale = QueenConfig.PoisonVFXScale.Value;
                    if (!Mathf.Approximately(vfxScale, 1f))
                        vfxObject.transform.localScale *= vfxScale;
                }
            }

            // The expiry uses the duration configured at spawn time; later changes do not affect
            // existing zones.
            s_zones.Add(new PoisonZone
            {
                position     = pos,
                expireTime   = now + QueenConfig.PoisonDuration.Value,
                lastTickTime = now,
                vfxObject    = vfxObject
            });

            Plugin.Log.LogInfo(string.Format(
                "[더 퀸:독 장판] 독 장판 생성 @ {0:F1} (현재 {1}개)", pos, s_zones.Count));
        }

        // ─── 내부 유틸 ───────────────────────────────────────────────────────

        private static Character FindQueen()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) == "SeekerQueen") return c;
            }
            return null;
        }

        // VFX 후보 이름을 1회 로그로 출력 (m_prefabs 직접 접근)
        private static void ScanPoisonVFX()
        {
            // Only logs prefab names that contain the listed substrings, as a list of effect
            // candidates; nothing is changed.
            var prefabs = ZNetScene.instance.m_prefabs;
            if (prefabs == null) return;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[더 퀸:독 장판] 독/점액 계열 VFX 후보:\n");
            foreach (GameObject go in prefabs)
            {
                if (go == null) continue;
                string n = go.name.ToLower();
                if (n.Contains("blob") || n.Contains("poison") || n.Contains("ooze") ||
                    n.Contains("bile") || n.Contains("slime")  || n.Contains("puke")  ||
                    n.Contains("bonemass") ||
                    (n.Contains("seeker") && (n.Contains("vfx") || n.StartsWith("fx_"))))
                    sb.Append("  ").Append(go.name).Append("\n");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        // 외부에서 사망 시 정리 (Character.OnDeath 패치에서 호출)
        public static void OnQueenDeath()
        {
            // Destroys every effect object, then resets both flags so a later queen records a new
            // baseline and scans again.
            foreach (PoisonZone zone in s_zones)
                if (zone.vfxObject != null) Object.Destroy(zone.vfxObject);
            s_zones.Clear();
            s_initialized = false;
            s_vfxScanned  = false;
        }
    }
}
