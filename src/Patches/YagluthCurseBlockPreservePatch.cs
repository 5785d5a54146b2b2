/*
 * Keeps the curse status on hits the player blocks. The prefix saves the hit's status hash, and if
 * blocking cleared it to zero, the postfix puts the curse hash back. Only the curse hash is
 * restored; other effects are left as the block left them.
 */
using HarmonyLib;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class YagluthCurseBlockPreservePatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, out int __state)
        {
            __state = hit.m_statusEffectHash;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, int __state)
        {
            var se = YagluthCurseStatusEffectSetup.Instance;
            if (se == null || __state != se.NameHash()) return;

            if (hit.m_statusEffectHash == 0)
            {
                hit.m_statusEffectHash = __state;
                Plugin.Log.LogInfo("[GoblinKing:탈력] 클린 블록으로 무효화된 저주 상태이상 복원");
            }
        }
    }
}
