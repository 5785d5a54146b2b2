/*
 * After ZNetScene has registered its prefabs, this edits the dragon_ice_projectile prefab itself,
 * so every projectile spawned later inherits the change. It clears the projectile's m_spawnOnHit
 * when that object's name contains "eikthyr", and it destroys every component whose type name
 * contains "Lightning" or "Impact". The very low priority lets other Awake postfixes run first.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 프리팹 등록 시 1회 — 원본 dragon_ice_projectile 조작
    //
    // 제거:
    //   ① m_spawnOnHit = fx_eikthyr_lightning_impact (번개 착탄 FX)
    //   ② 이름에 Lightning / Impact 가 들어간 컴포넌트
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class DragonIcePrefabCleanupPatch
    {
        private static readonly FieldInfo s_spawnOnHitField =
            AccessTools.Field(typeof(Projectile), "m_spawnOnHit");

        [HarmonyPostfix]
        [HarmonyPriority(Priority.VeryLow)]
        public static void Postfix(ZNetScene __instance)
        {
            GameObject proto = __instance.GetPrefab("dragon_ice_projectile");
            if (proto == null) return;

            // m_spawnOnHit = fx_eikthyr_lightning_impact 제거
            Projectile proj = proto.GetComponent<Projectile>();
            if (proj != null && s_spawnOnHitField != null)
            {
                GameObject impact = s_spawnOnHitField.GetValue(proj) as GameObject;
                // Only a spawn-on-hit object named with "eikthyr" is cleared; any other hit effect
                // is kept.
                if (impact != null && impact.name.Contains("eikthyr"))
                {
                    Plugin.Log.LogInfo("[Dragon:얼음파편] spawnOnHit 제거: " + impact.name);
                    s_spawnOnHitField.SetValue(proj, null);
                }
            }

            // 번개 관련 컴포넌트 제거
            foreach (Component comp in proto.GetComponents<Component>())
            {
                string typeName = comp.GetType().Name;
                if (typeName.Contains("Lightning") || typeName.Contains("Impact"))
                {
                    Plugin.Log.LogInfo("[Dragon:얼음파편] 번개 컴포넌트 제거: " + typeName);
                    // GetComponents returns an array, so destroying components during the loop
                    // does not disturb the iteration. The prefab is a loaded asset, which Unity
                    // destroys only immediately and with allowDestroyingAssets.
                    Object.DestroyImmediate(comp, true);
                }
            }
        }
    }
}
