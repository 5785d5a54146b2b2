/*
 * A Bonemass projectile can summon extra minions in two stages. At launch, TryRegister stores the
 * projectile's instance ID with the boss and its health percentage, but only if the feature is on,
 * health is at or below the threshold and a chance roll passes. On impact, TrySpawnOnHit removes
 * that entry, drops hits on the boss's own colliders or closer than the minimum distance, and
 * calls TrySpawn. TrySpawn places the configured number of minions 2–5 m from the impact, with
 * their drops cleared.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class BonemassBonusSpawnHandler
    {
        /// <summary>
        /// Entries are removed only in TrySpawnOnHit, when a hit is reported for that ID.
        /// </summary>
        private static readonly Dictionary<int, PendingSpawn> s_pending = new Dictionary<int, PendingSpawn>();

        /// <summary>발사 시점에 HP 조건과 확률 굴림을 통과한 투사체만 등록함. 거리 판단은 착탄 시점으로 넘김.</summary>
        public static void TryRegister(Character bonemass, Projectile proj)
        {
            if (!BonemassConfig.BonusSpawnEnabled.Value) return;
            if (bonemass == null || proj == null) return;

            float maxHp = bonemass.GetMaxHealth();
            if (maxHp <= 0f) return;
            float hpPct = (bonemass.GetHealth() / maxHp) * 100f;
            if (hpPct > BonemassConfig.BonusSpawnHealthThreshold.Value) return;
            // The roll is Random.value × 100 compared against the chance. With a chance of 30, a
            // roll of 0.45 (45) is skipped and 0.2 (20) passes. A chance of 100 always passes.
            if (UnityEngine.Random.value * 100f > BonemassConfig.BonusSpawnChance.Value) return;

            // Registering the same ID again overwrites the earlier entry.
            s_pending[proj.gameObject.GetInstanceID()] = new PendingSpawn { Bonemass = bonemass, HpPct = hpPct };
        }

        /// <summary>착탄 시점에 본매스 자기 콜라이더 명중과 최소거리 미달을 걸러낸 뒤 실제 소환을 호출.</summary>
        public static void TrySpawnOnHit(int projInstanceId, Vector3 hitPos, Collider hitCollider)
        {
            if (!s_pending.TryGetValue(projInstanceId, out PendingSpawn p)) return; // 등록되지 않은 투사체는 무시
            // The entry is removed before any filter runs, so each registered projectile can
            // trigger at most one spawn attempt.
            s_pending.Remove(projInstanceId);
            if (p.Bonemass == null) return;

            // A hit on any collider under the boss's Character counts as a self-hit.
            if (hitCollider != null && hitCollider.GetComponentInParent<Character>() == p.Bonemass)
            {
                Plugin.Log.LogInfo("[Bonemass:착탄필터] 본매스 자기 콜라이더와 충돌 — 소환 스킵");
                return;
            }

            float dist = Vector3.Distance(hitPos, p.Bonemass.transform.position);
            float minDist = BonemassConfig.BonusSpawnMinDistanceFromBoss.Value;
            // Worked example: with a minimum of 3 m, an impact 2.5 m from the boss is skipped and
            // one at 4 m spawns.
            if (dist < minDist)
            {
                Plugin.Log.LogInfo($"[Bonemass:착탄필터] 본매스로부터 {dist:F2}m — 최소거리({minDist}m) 미달, 소환 스킵");
                return;
            }

            TrySpawn(p.Bonemass, p.HpPct, hitPos);
        }

        private struct PendingSpawn
        {
            public Character Bonemass;
            public float HpPct;
        }

        /// <summary>실제 소환 경로. 소환물 프리팹 이름은 Config에서 관리하고, 소환 지점은 착탄 위치.</summary>
        private static void TrySpawn(Character bonemass, float hpPct, Vector3 hitPos)
        {
            if (bonemass == null || ZNetScene.instance == null) return;
            string prefabName = BonemassConfig.BonusSpawnPrefab.Value;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[Bonemass:추가소환] '{prefabName}' 프리팹 없음 — Config의 BonusSpawnPrefab 이름을 확인하세요");
                return;
            }
            // A count of zero or less places nothing, but the summary line is still logged.
            int count = BonemassConfig.BonusSpawnCount.Value;
            for (int i = 0; i < count; i++)
            {
                // Each minion gets its own random bearing and a radius of 2–5 m, so they scatter
                // around the impact instead of forming a ring.
                float angleRad = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(2f, 5f); // 2~5m
                Vector3 offset = new Vector3(Mathf.Sin(angleRad) * dist, 0.5f, Mathf.Cos(angleRad) * dist);
                Vector3 spawnPos = hitPos + offset;

                if (ZoneSystem.instance != null)
                {
                    ZoneSystem.instance.GetSolidHeight(spawnPos, out float ground, 1000);
                    if (ground > float.MinValue) spawnPos.y = ground + 0.5f;
                }

                GameObject minion = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                if (minion != null)
                {
                    minion.SetActive(true);
                    // 소환물은 드롭 없음
                    minion.GetComponent<CharacterDrop>()?.m_drops.Clear();
                }
            }
            Plugin.Log.LogInfo($"[Bonemass:추가소환] '{prefabName}' {count}마리 착탄 지점에 소환 " +
                $"(HP {hpPct:F0}% / 확률 {BonemassConfig.BonusSpawnChance.Value:F0}%)");
        }
    }
}
