/*
 * Reacts to the deaths of bosses listed in BossSummonConfig.All and guards
 * ZNetScene.RemoveObjects. Two postfixes on Character.OnDeath run for the same dying boss. One
 * drops the boss's BossSummonState entry by Unity instance ID. The other runs only on the owning
 * peer: it finds living characters whose CommonSummonMarker owner equals the boss's ZDOID and
 * starts one coroutine per minion that plays an attached effect and then kills it. A finalizer on
 * RemoveObjects logs any exception, removes entries whose ZNetView is gone, and swallows the
 * exception.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BossDeathResetPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance, bool __runOriginal)
        {
            // A death that a prefix held (BossBlockPatch) is no death here.
            if (!__runOriginal) return;
            string prefabName = Utils.GetPrefabName(__instance.gameObject);
            if (!BossSummonConfig.All.ContainsKey(prefabName)) return;

            // There is no owner check here, so every peer that sees the death clears its own
            // summon state for this boss.
            BossSummonState.Remove(__instance.GetInstanceID());
            Plugin.Log.LogInfo($"[BossSummon:{prefabName}] 사망 → 소환 데이터 초기화");
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BossSummonDeathCleanupPatch
    {
        // 보스 사망 → 공용 소환 몬스터 사망 연출 후 제거
        private const string DeathCleanupEffectName = "fx_summon_skeleton";
        private const float FallbackEffectDuration = 2f;

        [HarmonyPostfix]
        public static void Postfix(Character __instance, bool __runOriginal)
        {
            // Only the owner kills the minions, so the cleanup runs once rather than once per
            // connected peer, and only at a death that no prefix held.
            if (!__runOriginal || !__instance.IsOwner()) return;
            string prefabName = Utils.GetPrefabName(__instance.gameObject);
            if (!BossSummonConfig.All.ContainsKey(prefabName)) return;

            ZDOID bossId = __instance.GetZDOID();
            int cleaned = 0;
            // Iterates a copy of the list, so the loop is not affected if the character list
            // changes while coroutines are being started.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c == __instance || c.IsDead()) continue;
                // Only minions tagged with this boss's own ZDOID are picked, so minions summoned
                // by another boss of the same prefab are left alone.
                if (!CommonSummonMarker.TryGetOwner(c, out ZDOID owner) || owner != bossId) continue;

                Plugin.Instance.StartCoroutine(DeathCleanupRoutine(c));
                cleaned++;
            }
            if (cleaned > 0)
                Plugin.Log.LogInfo($"[BossSummon:{prefabName}] 보스 사망 — 공용 소환 몬스터 {cleaned}마리 정리 연출 시작");
        }

        private static IEnumerator DeathCleanupRoutine(Character monster)
        {
            // The wait matches the effect's lifetime, or 2 seconds if BossSummonHelper cannot
            // report one.
            float duration = BossSummonHelper.GetEffectDuration(DeathCleanupEffectName, FallbackEffectDuration);
            BossVFXManager.PlayGlobalAttached(monster.GetZDOID(), DeathCleanupEffectName, duration);

            float elapsed = 0f;
            // Counts frames by accumulated deltaTime until the effect ends. If the minion is
            // destroyed or dies earlier, the coroutine ends without hitting it.
            while (elapsed < duration)
            {
                if (monster == null || monster.IsDead()) yield break;
                elapsed += Time.deltaTime;
                yield return null;
            }
            if (monster == null || monster.IsDead()) yield break;
            // An extremely large damage value, so the minion dies through the normal damage path
            // once the effect has played.
            monster.Damage(new HitData(1e10f));
        }
    }

    // 진단용 — ZNetScene.RemoveObjects 내부 예외 포착 및 m_instances 자가치유
    //
    // 진단 방법:
    //   RemoveObjects에서 어떤 타입의 예외든 발생하면 Finalizer가 잡아 로그를 남기고,
    //   stale 항목(ZNetView=null)을 즉시 정리하여 자가치유한다.
    //   [진단:RemoveObjects] 로그로 원인과 자가치유 동작을 확인할 수 있다.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    internal static class ZNetSceneRemoveObjectsGuardPatch
    {
        /// <summary>
        /// Resolved once at load time. If the field is not found, this is null and the finalizer
        /// can only log and swallow.
        /// </summary>
        private static readonly FieldInfo s_instancesField =
            AccessTools.Field(typeof(ZNetScene), "m_instances");

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, ZNetScene __instance)
        {
            // The finalizer runs after every call; when there is no exception, returning null
            // leaves the call untouched.
            if (__exception == null) return null;

            Plugin.Log.LogWarning(
                $"[진단:RemoveObjects] 예외 포착 — {__exception.GetType().Name}: {__exception.Message}");

            // 리플렉션으로 m_instances 접근 (Dictionary<ZDO, ZNetView> 타입)
            var instances = s_instancesField?.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
            if (instances == null)
            {
                Plugin.Log.LogWarning("[진단:RemoveObjects] m_instances 접근 실패 — 자가치유 불가, 예외만 삼킴");
                return null;
            }

            // ZNetView가 null인 stale 항목 수집 (Dictionary 수정이 아닌 수집만 수행해 안전)
            var staleZdos = new List<ZDO>();
            foreach (var kvp in instances)
            {
                // Unity's overloaded null check also treats a destroyed ZNetView as null, so
                // entries whose view was destroyed count as stale too.
                if (kvp.Value != null) continue;

                // stale 항목 감지 — 어떤 prefab인지도 로그에 남김
                ZDO zdo = kvp.Key;
                int prefabHash = 0;
                string prefabName = "알수없음";
                try
                {
                    // A hash of 0 keeps the placeholder name. Lookup errors are caught so that one
                    // broken entry cannot stop the scan of the rest.
                    prefabHash = zdo?.GetPrefab() ?? 0;
                    if (prefabHash != 0)
                    {
                        GameObject prefab = __instance.GetPrefab(prefabHash);
                        prefabName = prefab != null ? prefab.name : $"hash={prefabHash}(미등록)";
                    }
                }
                catch (Exception ex)
                {
                    prefabName = $"조회 실패({ex.GetType().Name})";
                }

                Plugin.Log.LogWarning(
                    $"[진단:RemoveObjects] 유령 항목 — zdo={(zdo != null ? zdo.m_uid.ToString() : "null")} prefab={prefabName}");

                staleZdos.Add(zdo);
            }

            // 수집이 끝난 후 제거 (루프 밖에서 Dictionary 수정 — 순회 충돌 없음)
            foreach (ZDO z in staleZdos)
                instances.Remove(z);

            if (staleZdos.Count > 0)
                Plugin.Log.LogWarning(
                    $"[진단:RemoveObjects] 유령 항목 {staleZdos.Count}개 제거 — 자가치유 완료");

            // 예외 삼킴
            return null;
        }
    }
}
