/*
 * Keeps blocking from reducing a beam hit's fire damage: the prefix saves the fire damage of a
 * GoblinKing hit that carries FireMarkerHash, and the postfix writes it back after BlockAttack
 * runs.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class YagluthBeamFireBlockBypassPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, Character attacker, out float __state)
        {
            // -1 marks a hit that is not from the beam, which the postfix ignores.
            __state = -1f;

            if (hit == null || attacker == null) return;
            if (Utils.GetPrefabName(attacker.gameObject) != "GoblinKing") return;
            if (hit.m_statusEffectHash != YagluthBeamProjectileDamagePatch.FireMarkerHash) return;

            __state = hit.m_damage.m_fire;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, float __state)
        {
            if (__state < 0f) return;
            hit.m_damage.m_fire = __state;
        }
    }
}
