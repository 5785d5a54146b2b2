/*
 * Keeps the vanilla encumbered effect from being added to a cursed or enervated player who is not
 * actually overweight. In that case IsEncumbered is true only because of the forced-walk patch.
 * The encumbered hash is read once by reflection and cached, with zero meaning unavailable.
 * GetVanillaEncumbered exposes that effect to other code.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class YagluthCurseEncumberedIconSuppressPatch
    {
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly FieldInfo s_encumberedHashField = AccessTools.Field(typeof(SEMan), "s_statusEffectEncumbered");
        // Null means the hash has not been looked up yet. Zero means the lookup failed, and
        // caching it keeps the warning to a single log line.
        private static int? s_encumberedHash;

        public static StatusEffect GetVanillaEncumbered(ObjectDB objectDB)
        {
            if (!TryGetEncumberedHash(out int hash)) return null;
            return objectDB.GetStatusEffect(hash);
        }

        private static bool TryGetEncumberedHash(out int hash)
        {
            hash = 0;
            if (s_encumberedHash.HasValue)
            {
                hash = s_encumberedHash.Value;
                return hash != 0;
            }

            object value = s_encumberedHashField?.GetValue(null);
            if (value is int found)
            {
                s_encumberedHash = found;
                hash = found;
            }
            else
            {
                Plugin.Log.LogWarning("[GoblinKing:탈력] SEMan.s_statusEffectEncumbered 필드를 찾을 수 없음 — 중량초과 아이콘 억제/교체 비활성화");
                s_encumberedHash = 0;
            }
            return hash != 0;
        }

        [HarmonyPrefix]
        public static bool Prefix(SEMan __instance, int nameHash)
        {
            if (!TryGetEncumberedHash(out int encumberedHash)) return true;
            if (nameHash != encumberedHash) return true;

            Player player = s_charField?.GetValue(__instance) as Player;
            if (player == null) return true;

            bool cursed = YagluthCurseHandler.HasCurse(player);
            bool enervated = YagluthHeadWrongEnervateHandler.HasEnervate(player);
            if (!cursed && !enervated) return true;

            // A genuinely overweight player still gets the vanilla encumbered effect.
            if (player.GetInventory().GetTotalWeight() > player.GetMaxCarryWeight()) return true;

            // Returning false skips the original AddStatusEffect.
            return false;
        }
    }
}
