/*
 * Speeds up armed meteor projectiles by the configured multiplier before their setup runs.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class YagluthMeteorProjectileSpeedPatch
{
    [HarmonyPrefix]
    public static void Prefix(Projectile __instance, ref Vector3 velocity)
    {
        if (!YagluthMeteorSetupProjectilePatch.ConsumeArmed())
        {
            return;
        }

        // Clamped to 0.01 so a zero or negative setting cannot stop or reverse the meteor.
        float k = Mathf.Max(0.01f, YagluthConfig.MeteorFallSpeedMultiplier.Value);
        if (Mathf.Approximately(k, 1f))
        {
            return;
        }

        velocity *= k;
        // Scaling velocity by k and gravity by k squared traces the same arc in 1/k the time; k=2
        // doubles speed and quadruples gravity.
        __instance.m_gravity *= k * k;
    }
}
