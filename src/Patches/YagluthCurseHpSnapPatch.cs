/*
 * When the curse effect is set up on a player, health is lowered to a configured percent of max
 * health and never raised. For example, with max 300 and 50%, the cap is 150: health 220 becomes
 * 150, while health 120 is left unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(StatusEffect), "Setup", new System.Type[] { typeof(Character) })]
    internal static class YagluthCurseHpSnapPatch
    {
        [HarmonyPostfix]
        public static void Postfix(StatusEffect __instance, Character character)
        {
            var se = YagluthCurseStatusEffectSetup.Instance;
            if (se == null || __instance == null) return;
            if (__instance.NameHash() != se.NameHash()) return;

            if (!(character is Player p)) return;

            float max = p.GetMaxHealth();
            // Skips players whose max health is zero or negative instead of computing a cap from
            // it.
            if (max <= 0f) return;

            float cap = max * (YagluthConfig.CurseHpSnapPercent.Value / 100f);
            float before = p.GetHealth();
            if (before <= cap)
            {
                Plugin.Log.LogInfo($"[GoblinKing:탈력] {p.GetPlayerName()} 이미 상한 이하({before:F0} ≤ {cap:F0}) — 변화 없음");
                return;
            }

            p.SetHealth(cap);
            Plugin.Log.LogInfo($"[GoblinKing:탈력] {p.GetPlayerName()} HP 강제 하향 — {before:F0} → {cap:F0} " +
                $"({YagluthConfig.CurseHpSnapPercent.Value:F0}%, 실제 적용 후 확인값={p.GetHealth():F0})");
        }
    }
}
