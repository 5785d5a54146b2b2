/*
 * Starts the beam just before the boss's attack trigger. It acts only on a GoblinKing attack whose
 * animation matches the configured beam animation and whose health percentage has reached the
 * configured threshold. It then speeds up the projectile bursts and opens a steering session,
 * passing the attack's unchanged total fire time.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class YagluthBeamAttackTriggerPatch
    {
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_animField = AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance)
        {
            if (!YagluthConfig.BeamEnabled.Value) return;
            // Private fields are read by reflection; if either lookup failed, the patch does
            // nothing.
            if (s_charField == null || s_animField == null) return;

            var character = s_charField.GetValue(__instance) as Character;
            if (character == null) return;
            if (Utils.GetPrefabName(character.gameObject) != "GoblinKing") return;

            string anim = s_animField.GetValue(__instance) as string ?? "";
            if (anim != YagluthConfig.BeamAttackAnim.Value) return;

            float max = character.GetMaxHealth();
            if (max <= 0f) return;
            // e.g. 1200 of 4000 health gives 30%, which is passed with the threshold under the key
            // yagluth_beam.
            float hpPct = character.GetHealth() / max * 100f;
            if (!HPThresholdLatchState.HasReached(character, "yagluth_beam", hpPct, YagluthConfig.BeamHPThreshold.Value)) return;

            float vanillaTotal = YagluthBeamFireRatePatch.ConfigureBurstsForBeam(__instance);
            YagluthBeamHandler.StartSession(character, vanillaTotal);
        }
    }
}
