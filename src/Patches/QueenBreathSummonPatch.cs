/*
 * Summons creatures at the Seeker Queen's breath by watching every EffectList.Create call. If the
 * feature is on and a living SeekerQueen exists, each effect prefab name in the list is compared
 * with the configured trigger name, and the first match calls TrySummon with Create's basePos on
 * the peer that owns a living queen.
 * TrySummon rolls the chance, plays an optional effect, then spawns the configured prefab in a
 * ring around that point, with optional scaling, a clamped level and no drops. Debug scan mode
 * logs every effect name seen while the queen is alive, which is how trigger names can be found.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 더 퀸 브레스 발사 이펙트에서 조합충 소환
    // - EffectList.Create Prefix 에서 이펙트 목록에 설정된 트리거 프리팹이 있으면
    //   Create() 의 basePos 를 발사 위치로 보고 소환한다.
    [HarmonyPatch(typeof(EffectList), "Create")]
    public static class QueenBreathSummonPatch
    {
        private static bool s_queenAlive;

        [HarmonyPrefix]
        private static void Prefix(EffectList __instance, Vector3 basePos)
        {
            if (!QueenConfig.BreathSummonEnabled.Value) return;
            if (__instance.m_effectPrefabs == null) return;

            // 더 퀸이 살아있을 때만 이펙트 이름을 스캔하고 트리거 이름과 비교한다.
            s_queenAlive = IsQueenAlive();
            if (!s_queenAlive) return;

            bool isScanMode = QueenConfig.BreathSummonDebugScan.Value;
            string vfxTrigger = QueenConfig.BreathSummonVFXTrigger.Value;
            // An empty trigger turns off summoning, while scan logging below still works.
            bool hasTrigger = !string.IsNullOrEmpty(vfxTrigger);

            foreach (EffectList.EffectData data in __instance.m_effectPrefabs)
            {
                if (data?.m_prefab == null) continue;

                string prefabName = data.m_prefab.name;

                if (isScanMode)
                    Plugin.Log.LogInfo(string.Format(
                        "[더 퀸:브레스 스캔] EffectList '{0}' @ {1:F1}", prefabName, basePos));

                if (hasTrigger && prefabName == vfxTrigger)
                {
                    // Every peer sees the breath, but only the one that owns the queen summons, so
                    // each breath brings one set for everybody.
                    if (IsQueenAlive(ownedOnly: true)) TrySummon(basePos);
                    // Returning after the first match caps summoning at one per Create call, even
                    // if the trigger prefab appears in several entries.
                    return;
                }
            }
        }

        private static void TrySummon(Vector3 pos)
        {
            float chance = QueenConfig.BreathSummonChance.Value;
            // The chance is a percentage: with 30, any roll above 30 out of 0–100 exits, so about
            // 30% of triggers summon, and a value of 100 or more always passes.
            if (Random.Range(0f, 100f) > chance) return;
            if (ZNetScene.instance == null) return;

            // 하부 VFX 재생
            string vfxName = QueenConfig.BreathSummonVFX.Value;
            if (!string.IsNullOrEmpty(vfxName))
                BossVFXManager.PlayAndDestroy(vfxName, pos, 5f);

            // 조합충 소환
            string prefabName = QueenConfig.BreathSummonPrefab.Value;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogError("[더 퀸:브레스 소환] 프리팹 '" + prefabName + "' 없음");
                return;
            }

            int   count = QueenConfig.BreathSummonCount.Value;
            float scale = QueenConfig.BreathSummonScale.Value;
            int   level = QueenConfig.BreathSummonLevel.Value;

            // A count of 0 or less spawns nothing here, whereas DoSummon raises its count to at
            // least 1.
            for (int i = 0; i < count; i++)
            {
                // Several spawns are spaced evenly, for example count 4 gives 0, 90, 180 and 270
                // degrees, while a single spawn gets a random direction.
                float angle   = count > 1 ? 360f / count * i : Random.Range(0f, 360f);
                // The offset lies 1 to 3 units away with y 0, so spawns stay at basePos height.
                float dist    = Random.Range(1f, 3f);
                Vector3 offset = new Vector3(
                    Mathf.Sin(angle * Mathf.Deg2Rad) * dist,
                    0f,
                    Mathf.Cos(angle * Mathf.Deg2Rad) * dist);

                GameObject spawned = Object.Instantiate(prefab, pos + offset, Quaternion.identity);
                if (spawned == null) continue;

                // The prefab's own scale is left unchanged when the configured scale is 1.
                if (!Mathf.Approximately(scale, 1f))
                    spawned.transform.localScale *= scale;

                Character ch = spawned.GetComponent<Character>();
                // The level is clamped to 1–5, so a configured 8 becomes 5.
                ch?.SetLevel(Mathf.Clamp(level, 1, 5));

                CharacterDrop drop = spawned.GetComponent<CharacterDrop>();
                // The drop list is cleared so summoned creatures yield no loot.
                drop?.m_drops.Clear();
            }

            Plugin.Log.LogInfo(string.Format(
                "[더 퀸:브레스 소환] {0} x{1} @ {2:F1} ({3:F0}% 발동)",
                prefabName, count, pos, chance));
        }

        private static bool IsQueenAlive(bool ownedOnly = false)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || (ownedOnly && !c.IsOwner())) continue;
                if (Utils.GetPrefabName(c.gameObject) == "SeekerQueen") return true;
            }
            return false;
        }
    }
}
