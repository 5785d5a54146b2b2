/*
 * Harmony patches for the sticky status effect and the mini Bonemass variants. One pair saves the
 * status hash before a block and restores the sticky hash if the block cleared it. Other patches
 * scale the damage that mini variants deal and shrink their melee range only while a melee attack
 * runs. One more builds mini variant objects directly from their own prefab, with the network
 * record bound as the initial one.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>BlockAttack()가 클린히트 차단 시 hit.m_statusEffectHash를 0으로 "무효화"해 상태이상이
    /// 누락되는 문제 보정. prefix에서 해시를 저장하고, postfix에서 0이 됐다면 복원한다.</summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BonemassStickyBlockPreservePatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, out int __state)
        {
            // Harmony passes this out value to the postfix, giving it the hash as it was before
            // blocking ran.
            __state = hit.m_statusEffectHash;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, int __state)
        {
            var sticky = BonemassStickyStatusEffectSetup.Instance;
            if (sticky == null) return;
            // Only the sticky hash is restored; a block that clears any other status keeps vanilla
            // behaviour.
            if (__state != sticky.NameHash()) return; // 우리 것이 아니면 건드리지 않음

            // Restores only when the block set the hash to zero; a hash replaced by another
            // nonzero value is left as it is.
            if (hit.m_statusEffectHash == 0)
            {
                hit.m_statusEffectHash = __state;
                Plugin.Log.LogInfo("[Bonemass:끈적임] 클린 블록으로 무효화된 상태이상 복원");
            }
        }
    }

    /// <summary>미니 부너매스의 실제 공격 데미지를 Character.Damage 진입 시 일괄 조정한다.
    /// 오직 미니 변형 프리팹만 영향.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class MiniBonemassAttackDamagePatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit)
        {
            if (hit == null) return;
            float mult = BonemassConfig.MiniDamageMult.Value;
            // A multiplier of 1 changes nothing and is skipped; 0.5 would halve the hit's damage.
            if (Mathf.Approximately(mult, 1f)) return;
            Character attacker = hit.GetAttacker();
            // Hits whose attacker cannot be resolved are never scaled.
            if (attacker == null) return;
            if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(attacker.gameObject))) return;
            hit.m_damage.Modify(mult);
        }
    }

    /// <summary>미니 부너매스 근접 공격 사거리 축소. DoMeleeAttack 동안만
    /// m_attackRange를 배율 조정한 뒤 원래 값으로 복원한다.</summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class MiniBonemassAttackRangePatch
    {
        private static readonly System.Reflection.FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");
        private static readonly System.Reflection.FieldInfo s_attackRangeField =
            AccessTools.Field(typeof(Attack), "m_attackRange");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out float __state)
        {
            // −1 marks that nothing was changed; the postfix restores only when the state is zero
            // or more.
            __state = -1f;
            Humanoid h = s_charField?.GetValue(__instance) as Humanoid;
            if (h == null) return;
            if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(h.gameObject))) return;
            if (s_attackRangeField == null) return;

            float orig = (float)(s_attackRangeField.GetValue(__instance) ?? 0f);
            __state = orig;
            // Example: an original range of 2 with multiplier 0.5 becomes 1 for this call, and the
            // postfix writes 2 back.
            s_attackRangeField.SetValue(__instance, orig * BonemassConfig.MiniAttackRangeMult.Value);
        }

        [HarmonyPostfix]
        public static void Postfix(Attack __instance, float __state)
        {
            if (__state < 0f) return;
            // Writing the saved value back keeps the shrink from stacking, since the next prefix
            // would otherwise scale an already scaled range.
            s_attackRangeField?.SetValue(__instance, __state);
        }
    }

    /// <summary>미니 변형 프리팹은 ZNetScene.CreateObject()에서 변형 프리팹 자체로
    /// 직접 인스턴스화하고, 전달된 ZDO를 초기 ZDO로 바인딩한다.</summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class MiniBonemassZDOBindingFixPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            int prefabHash = zdo.GetPrefab();
            // Zero prefab hashes and non-mini prefabs go to vanilla CreateObject.
            if (prefabHash == 0) return true;
            GameObject original = __instance.GetPrefab(prefabHash);
            if (original == null || !MiniBonemassVariants.IsMini(original.name)) return true;

            // 비활성 원본 프리팹이면 인스턴스를 SetActive(true)로 강제.
            Vector3 position = zdo.GetPosition();
            Quaternion rotation = zdo.GetRotation();
            // Both statics are set before Instantiate so the new object's network view can take
            // this ZDO as its initial record.
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            GameObject instance = Object.Instantiate(original, position, rotation);
            // An inactive source prefab gives an inactive instance; activating it makes Unity run
            // its startup while the init ZDO is still set.
            if (!instance.activeSelf)
                instance.SetActive(true);
            // A ZDO still present here was not taken by the new object; it is logged and cleared
            // so it cannot bind to an object spawned later.
            if (ZNetView.m_initZDO != null)
            {
                Plugin.Log.LogWarning(
                    $"[MiniBonemassFix] ZDO {zdo.m_uid} 강제 활성화 후에도 미소비 — {original.name}");
                ZNetView.m_initZDO = null;
            }
            ZNetView.m_useInitZDO = false;
            __result = instance;
            // Returning false skips vanilla CreateObject, and the instance above becomes its
            // result.
            return false;
        }
    }
}
