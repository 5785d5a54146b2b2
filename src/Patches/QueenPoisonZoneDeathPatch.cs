/*
 * Clears all poison zones and their effects whenever any SeekerQueen dies, by forwarding
 * Character.OnDeath to QueenPoisonZoneHandler.OnQueenDeath.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // [Harmony 패치] Character.OnDeath → 더 퀸 사망 시 독 장판 VFX 정리
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class QueenPoisonZoneDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "SeekerQueen") return;
            QueenPoisonZoneHandler.OnQueenDeath();
        }
    }
}
