/*
 * Makes IsEncumbered return true for cursed or enervated players, which forces walking. A result
 * that is already true is left unchanged.
 */
using HarmonyLib;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Player), "IsEncumbered")]
    internal static class YagluthCurseEncumberPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance, ref bool __result)
        {
            if (__result) return;
            if (YagluthCurseHandler.HasCurse(__instance) || YagluthHeadWrongEnervateHandler.HasEnervate(__instance))
            {
                __result = true;
            }
        }
    }
}
