/*
 * Marks a boss as firing a beam burst only while FireProjectileBurst runs on a registered beam
 * Attack, so the projectile damage patch can tell beam shots from others. The prefix adds the
 * character's instance ID to a set and hands it to the postfix through Harmony's __state; the
 * postfix removes it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class YagluthBeamBurstFiringFlagPatch
    {
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly HashSet<int> s_firingBeamBurst = new HashSet<int>();

        public static bool IsFiringBeamBurst(Character owner) =>
            owner != null && s_firingBeamBurst.Contains(owner.gameObject.GetInstanceID());

        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out int __state)
        {
            // 0 means nothing was marked, so the postfix leaves the set alone.
            __state = 0;
            if (!YagluthBeamFireRatePatch.IsBeamAttack(__instance)) return;
            if (!(s_charField?.GetValue(__instance) is Character character)) return;
            int id = character.gameObject.GetInstanceID();
            s_firingBeamBurst.Add(id);
            __state = id;
        }

        [HarmonyPostfix]
        public static void Postfix(int __state)
        {
            if (__state != 0) s_firingBeamBurst.Remove(__state);
        }
    }
}
