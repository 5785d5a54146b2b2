/*
 * Two Harmony prefixes connect the game's attack and stagger code to YagluthForcedTauntClone. One
 * reports when the boss's marked taunt reaches its trigger point, and the other blocks staggers
 * while an attempt is pending.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class YagluthTauntDetectPatch
    {
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_animField = AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance)
        {
            if (s_charField == null || s_animField == null) return;
            Character c = s_charField.GetValue(__instance) as Character;
            if (c == null) return;

            if (Utils.GetPrefabName(c.gameObject) != "GoblinKing") return;
            // Prefab and animation are checked before the marker, so an unmarked taunt from the
            // boss's normal AI never confirms an attempt.
            if ((s_animField.GetValue(__instance) as string ?? "") != "taunt") return;
            if (YagluthForcedTauntClone.IsClonedTaunt(__instance)) YagluthForcedTauntClone.NotifyCloneFired(c);
        }
    }

    [HarmonyPatch(typeof(Character), "Stagger")]
    internal static class YagluthTauntStaggerImmunityPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            if (!YagluthForcedTauntClone.IsPending(__instance)) return true;
            YagluthForcedTauntClone.NotifySuppressedStagger(__instance);
            // Returning false skips the original Stagger entirely for a boss with a pending
            // attempt; everyone else staggers normally.
            return false;
        }
    }
}
