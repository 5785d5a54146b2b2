/*
 * Starts the curse ring when the GoblinKing prefab triggers the configured attack animation, the
 * feature is enabled, and HPThresholdLatchState reports that the health threshold has been
 * reached. It runs as a prefix on the attack trigger. The ring is centered on the boss's position
 * at that moment.
 */
using System.Reflection;
using HarmonyLib;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class YagluthCurseNovaTriggerPatch
    {
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_animField = AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance)
        {
            if (!YagluthConfig.CurseEnabled.Value) return;
            if (s_charField == null || s_animField == null) return;

            Character character = s_charField.GetValue(__instance) as Character;
            if (character == null) return;
            if (Utils.GetPrefabName(character.gameObject) != "GoblinKing") return;

            string anim = s_animField.GetValue(__instance) as string ?? "";
            if (anim != YagluthConfig.CurseAttackAnim.Value) return;

            float max = character.GetMaxHealth();
            if (max <= 0f) return;

            // Health as a percent of max. For example, 1500 of 5000 gives 30.
            float hpPercent = character.GetHealth() / max * 100f;
            if (!HPThresholdLatchState.HasReached(character, "yagluth_curse", hpPercent, YagluthConfig.CurseHPThreshold.Value)) return;

            YagluthCurseHandler.TriggerCurseRing(character, character.transform.position);
        }
    }
}
