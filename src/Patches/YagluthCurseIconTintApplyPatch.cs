/*
 * Puts the tinted icon on the curse status effect when ZNetScene wakes, and keeps trying on later
 * wakes until this succeeds once.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 저주 아이콘 틴트는 ZNetScene.Awake 시점에 한 번 적용한다.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class YagluthCurseIconTintApplyPatch
    {
        /// <summary>
        /// Set only after a tinted sprite is applied; if the clone is missing or tinting fails, the
        /// next ZNetScene.Awake tries again.
        /// </summary>
        private static bool s_appliedOnce;

        [HarmonyPostfix]
        public static void Postfix()
        {
            if (s_appliedOnce) return;

            Sprite original = YagluthCurseStatusEffectSetup.OriginalIcon;
            StatusEffect se = YagluthCurseStatusEffectSetup.Instance;
            if (original == null || se == null)
            {
                Plugin.Log.LogInfo("[GoblinKing:탈력] ZNetScene.Awake 시점에 저주 클론이 아직 없음 — 다음 기회에 재시도.");
                return;
            }

            Sprite tinted = YagluthCurseIconTintPatch.GetTintedIcon(original);
            if (tinted != null)
            {
                se.m_icon = tinted;
                s_appliedOnce = true;
            }
            Plugin.Log.LogInfo($"[GoblinKing:탈력] ZNetScene.Awake 시점에 아이콘 틴트 적용 — 틴트성공={tinted != null}.");
        }
    }
}
