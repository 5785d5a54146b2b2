/*
 * Postfixes on ObjectDB.Awake and ObjectDB.CopyOtherDB build, only once, a clone of the status
 * effect named in config. The clone gets a new object name, a cleared name hash, the configured
 * display name and duration, and tinted copies of its start and stop effect prefabs, and is added
 * to the database's status-effect list. Later calls only add the same clone back to whichever
 * ObjectDB lacks it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch]
    internal static class BonemassStickyStatusEffectSetup
    {
        /// <summary>
        /// This stays null until a clone is built. It is static, so every ObjectDB receives the
        /// same clone.
        /// </summary>
        internal static StatusEffect Instance { get; private set; }

        [HarmonyTargetMethods]
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // CopyOtherDB가 m_StatusEffects 리스트를 교체할 수 있어 Awake와 CopyOtherDB 모두 대상으로 함
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        private static readonly System.Reflection.FieldInfo s_nameHashField =
            AccessTools.Field(typeof(StatusEffect), "m_nameHash");

        private static readonly Color s_tint = new Color(0.2f, 0.55f, 0.15f); // 독 느낌 초록

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            if (!BonemassConfig.ProjectileStickyEnabled.Value) return;
            // After the first successful build, no further clones are made, even if config values
            // have changed since.
            if (Instance != null)
            {
                // 이미 만든 복제품이 현재 ObjectDB에서 빠져 있으면 다시 등록
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    Plugin.Log.LogWarning($"[Bonemass:끈적임] '{Instance.m_name}' 이 현재 ObjectDB.m_StatusEffects에서 유실돼 재등록함 (CopyOtherDB의 리스트 교체로 추정)");
                }
                return;
            }

            string source = BonemassConfig.ProjectileStickySourceEffect.Value;
            // An empty source name or a failed lookup leaves Instance null, so the next Awake or
            // CopyOtherDB call tries again.
            if (string.IsNullOrEmpty(source)) return;

            // Status effects are found by the stable hash of the configured name.
            StatusEffect original = __instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(source));
            if (original == null)
            {
                Plugin.Log.LogWarning($"[Bonemass:끈적임] 원본 상태이상 '{source}' 을 찾을 수 없음 — 기능 비활성화");
                return;
            }

            StatusEffect clone = Object.Instantiate(original);
            clone.name = "MiniBonemassOoze";
            // The clone is held in a static property, so it is kept alive across scene loads.
            Object.DontDestroyOnLoad(clone);

            // The copied m_nameHash is zeroed through reflection before the rename. If the field
            // is not found, the null-conditional call skips this step.
            s_nameHashField?.SetValue(clone, 0);
            clone.m_name = BonemassConfig.ProjectileStickyDisplayName.Value;
            clone.m_ttl = BonemassConfig.ProjectileStickyDuration.Value;

            RetintEffectList(clone.m_startEffects);
            RetintEffectList(clone.m_stopEffects);

            // The clone is added to the list before Instance is set, so the early-return branch
            // only ever sees a clone that was registered at least once.
            __instance.m_StatusEffects.Add(clone);
            Instance = clone;
            Plugin.Log.LogInfo($"[Bonemass:끈적임] '{source}' 복제 → '{clone.m_name}' 등록 완료 " + $"(hash={clone.NameHash()}, ttl={clone.m_ttl}s, icon={(clone.m_icon != null ? clone.m_icon.name : "없음")})");
        }

        /// <summary>EffectList의 각 EffectData.m_prefab을 염색한 복제 프리팹으로 교체.</summary>
        private static void RetintEffectList(EffectList list)
        {
            if (list?.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data?.m_prefab == null) continue;
                // The source is deactivated while it is copied, so the copy is created inactive
                // and its components do not wake. The source's previous active state is then
                // restored.
                bool wasActive = data.m_prefab.activeSelf;
                data.m_prefab.SetActive(false);
                GameObject clone = Object.Instantiate(data.m_prefab);
                data.m_prefab.SetActive(wasActive);
                clone.name = data.m_prefab.name + "_MiniBonemassOoze";
                Object.DontDestroyOnLoad(clone);
                MonsterDB.ApplyTint(clone, s_tint);
                // Under the inactive template holder the copy is active itself but does not wake,
                // so the effects instantiated from it start active.
                MonsterDB.EnsureTemplateHolder();
                clone.transform.SetParent(MonsterDB.s_templateHolder.transform, false);
                clone.SetActive(true);
                // The entry now points at the tinted copy, not at the shared source prefab.
                data.m_prefab = clone;
            }
        }
    }
}
