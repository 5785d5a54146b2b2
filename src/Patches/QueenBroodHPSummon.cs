/*
 * Summons brood each time the Seeker Queen's health falls past another fixed percentage step. On
 * the owning client, the RPC_Damage postfix turns her health into a bucket index. The first call
 * only records a baseline; after that, a drop of N buckets runs DoSummon N times. DoSummon, also
 * used by the timer, plays an optional effect at the queen, spawns a ring of the prefab, sets a
 * clamped level, clears drops and shows an optional message. An OnDeath patch removes the queen's
 * entry so a later queen starts from a new baseline.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 더 퀸 HP 구간 통과 시 조합충 소환
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class QueenBroodHPSummonPatch
    {
        // 몹별 마지막 도달 HP 버킷 추적 (인스턴스 ID → 버킷 인덱스)
        // 버킷 인덱스 = floor(hpPercent / step)
        // 초기화: 처음 등록 시 현재 버킷으로 설정 (소환 없이 기준만 기록)
        private static readonly Dictionary<int, int> s_lastBucket = new Dictionary<int, int>();

        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "SeekerQueen") return;
            if (!QueenConfig.BroodHPEnabled.Value) return;
            // Only the owner continues, so one client does the summoning for each damage event.
            if (!__instance.IsOwner() || __instance.IsDead()) return;

            float maxHP    = __instance.GetMaxHealth();
            if (maxHP <= 0f) return;

            float hpPercent = __instance.GetHealth() / maxHP * 100f;
            float step      = QueenConfig.BroodHPStep.Value;
            // With a step of 25, health at 60% gives bucket 2, and a drop to 20% gives bucket 0.
            int   bucket    = Mathf.FloorToInt(hpPercent / step);
            int   id        = __instance.GetInstanceID();

            int prevBucket;
            // The first event for a queen records her current bucket without summoning, so the
            // bucket she is already in never triggers.
            if (!s_lastBucket.TryGetValue(id, out prevBucket))
            {
                s_lastBucket[id] = bucket;
                return;
            }

            // Healing back into a higher bucket is not stored, so crossing the same boundary again
            // does not summon a second time.
            if (bucket >= prevBucket) return;

            // Going from bucket 3 to bucket 1 gives 2 crossings, so DoSummon runs twice with the
            // full count and shows the message twice.
            int  crossCount = prevBucket - bucket;
            s_lastBucket[id] = bucket;

            for (int t = 0; t < crossCount; t++)
                QueenBroodSummonHelper.DoSummon(
                    __instance,
                    QueenConfig.BroodHPCount.Value,
                    QueenConfig.BroodHPLevel.Value,
                    QueenConfig.BroodHPScale.Value,
                    QueenConfig.BroodHPPrefab.Value,
                    QueenConfig.BroodHPVFX.Value,
                    QueenConfig.BroodHPMessage.Value);

            // The logged total is count × crossCount.
            Plugin.Log.LogInfo(string.Format(
                "[더 퀸:HP 구간 소환] {0} x{1}",
                QueenConfig.BroodHPPrefab.Value,
                QueenConfig.BroodHPCount.Value * crossCount)
                + string.Format(" ({0:F0}% / {1:F0}%마다)", hpPercent, step));
        }

        // 몹 사망 시 추적 항목 정리 (Character.OnDeath에서 호출)
        internal static void OnDeath(int instanceId)
        {
            // Removing the entry means a queen with this ID would record a fresh baseline on her
            // next damage event.
            s_lastBucket.Remove(instanceId);
        }
    }

    // 소환 처리 공통 헬퍼
    internal static class QueenBroodSummonHelper
    {
        public static void DoSummon(
            Character queen,
            int count,
            int level,
            float scale,
            string prefabName,
            string vfxName,
            string message)
        {
            if (ZNetScene.instance == null) return;

            // ① VFX
            if (!string.IsNullOrEmpty(vfxName))
                BossVFXManager.PlayAndDestroy(vfxName, queen.transform.position, 5f);

            // ② 소환
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogError("[SeekerQueen] 프리팹 '" + prefabName + "' 없음");
                return;
            }

            Vector3 queenPos = queen.transform.position;
            // A count of 0 or less still spawns one creature.
            count = Mathf.Max(1, count);

            for (int i = 0; i < count; i++)
            {
                // Evenly spaced angles for several spawns, a random angle for one; the distance
                // below is 2 to 5 units from the queen.
                float angle   = count > 1 ? 360f / count * i : Random.Range(0f, 360f);
                float dist    = Random.Range(2f, 5f);
                Vector3 offset = new Vector3(
                    Mathf.Sin(angle * Mathf.Deg2Rad) * dist, 0f,
                    Mathf.Cos(angle * Mathf.Deg2Rad) * dist);

                GameObject spawned = Object.Instantiate(prefab, queenPos + offset, Quaternion.identity);
                if (spawned == null) continue;

                if (!Mathf.Approximately(scale, 1f))
                    spawned.transform.localScale *= scale;

                // The level is clamped to 1–5, and the drop list is cleared so summons yield no
                // loot.
                spawned.GetComponent<Character>()?.SetLevel(Mathf.Clamp(level, 1, 5));
                spawned.GetComponent<CharacterDrop>()?.m_drops.Clear();
            }

            // ③ 메시지
            if (!string.IsNullOrEmpty(message))
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message);
        }
    }

    // Character.OnDeath → 버킷 추적 정리
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class QueenBroodDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Only SeekerQueen deaths remove an entry from the bucket tracking.
            if (Utils.GetPrefabName(__instance.gameObject) != "SeekerQueen") return;
            QueenBroodHPSummonPatch.OnDeath(__instance.GetInstanceID());
        }
    }
}
