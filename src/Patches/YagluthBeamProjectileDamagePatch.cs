/*
 * Rewrites the hit data of projectiles set up while their owner is marked as firing a beam burst.
 * Fire and blunt damage, stagger and push come from config, and the hit is made blockable and
 * dodgeable. FireMarkerHash is written as the hit's status-effect hash so the block patch can
 * recognise beam hits.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class YagluthBeamProjectileDamagePatch
    {
        internal static readonly int FireMarkerHash = "BossAdd_YagluthBeamFireMarker".GetStableHashCode();

        [HarmonyPrefix]
        public static void Prefix(Character owner, HitData hitData)
        {
            if (owner == null || hitData == null) return;
            if (!YagluthBeamBurstFiringFlagPatch.IsFiringBeamBurst(owner)) return;

            hitData.m_damage.m_fire = YagluthConfig.BeamDamageFire.Value;
            hitData.m_damage.m_blunt = YagluthConfig.BeamDamageBlunt.Value;

            hitData.m_blockable = true;
            hitData.m_dodgeable = true;
            hitData.m_staggerMultiplier = YagluthConfig.BeamStaggerMult.Value;

            hitData.m_statusEffectHash = FireMarkerHash;

            // pushForce가 0 이하일 때만 설정값으로 채운다.
            if (hitData.m_pushForce <= 0f)
                hitData.m_pushForce = YagluthConfig.BeamPushForce.Value;

            hitData.SetAttacker(owner);
        }
    }
}
