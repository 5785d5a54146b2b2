/*
 * Retunes projectiles fired by the Bonemass prefab and filters their early hits. The Setup prefix
 * overwrites damage, sticky status, hit radius and hit flags. It then picks a live target: the AI
 * target, else the nearest living player. It moves the spawn point forward along the flat
 * direction to that target, records the point with the launch tracker, and replaces the velocity
 * with an exact ballistic solution. Setup's postfix registers the projectile for bonus spawns. The
 * OnHit prefix skips self-hits inside the grace window, and its postfix forgets the projectile and
 * hands processed hits to the bonus-spawn handler.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    public static class BonemassProjectileSetupPatch
    {
        /// <summary>
        /// Horizontal speed before the config multiplier; with a multiplier of 1, a target 30 units
        /// away gives a flight time of 30 / 15 = 2 seconds.
        /// </summary>
        private const float BaseHorizontalSpeed = 15f;
        /// <summary>
        /// Lower bound on flight time; without it a target almost straight above or below would
        /// give a time near zero and a huge vertical speed.
        /// </summary>
        private const float MinFlightTime = 0.15f;
        /// <summary>
        /// Reflected private field; if it is not found, the hit-radius override is skipped by the
        /// null-conditional call.
        /// </summary>
        private static readonly FieldInfo s_rayRadiusField =
            AccessTools.Field(typeof(Projectile), "m_rayRadius");

        [HarmonyPrefix]
        public static void Prefix(Projectile __instance, Character owner,
                                  ref Vector3 velocity, HitData hitData)
        {
            if (owner == null) return;
            // Only projectiles owned by the Bonemass prefab are changed; every other projectile
            // keeps vanilla behaviour.
            if (Utils.GetPrefabName(owner.gameObject) != "Bonemass") return;
            if (hitData == null) return;

            // 밸런스 조정만 (댐프닝/드래그 없음 — 순수 포물선 유지)
            hitData.m_damage.m_blunt  = BonemassConfig.ProjectileDamageBlunt.Value;
            hitData.m_damage.m_poison = BonemassConfig.ProjectileDamagePoison.Value;

            StatusEffect sticky = BonemassStickyStatusEffectSetup.Instance;
            // The status hash is replaced only when the sticky effect exists and is enabled;
            // otherwise the projectile keeps whatever hash it already carried.
            if (BonemassConfig.ProjectileStickyEnabled.Value && sticky != null)
                hitData.m_statusEffectHash = sticky.NameHash();

            s_rayRadiusField?.SetValue(__instance, BonemassConfig.ProjectileHitRadius.Value);

            hitData.m_blockable = true;
            hitData.m_dodgeable = true;
            // An attacker is filled in only when none is set, so an existing attacker is kept.
            if (hitData.m_attacker.IsNone())
                hitData.SetAttacker(owner);
            // The fallback push force applies only when the incoming value is zero or negative.
            if (hitData.m_pushForce <= 0f)
                hitData.m_pushForce = BonemassConfig.ProjectilePushForceFallback.Value;

            // 발사 시점의 실제 대상 조회.
            // null 반환 시 가장 가까운 플레이어를 폴백으로 사용.
            Player target = (owner.GetComponent<MonsterAI>()?.GetTargetCreature() as Player);
            // A missing, dead or non-player AI target falls back to the nearest living player; if
            // there is none, target stays null and the vanilla velocity is kept.
            if (target == null || target.IsDead())
                target = FindNearestPlayer(owner.transform.position);

            // XZ 평면 방향
            Vector3 direction = target != null
                ? target.transform.position - owner.transform.position
                : owner.transform.forward;
            // Height is dropped so the spawn offset stays horizontal; a flat vector shorter than
            // 0.1 units (squared 0.01), as when the target stands on the boss, falls back to the
            // boss's facing.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
                direction = owner.transform.forward;
            direction.Normalize();

            // 스폰 오프셋: 보스 자신의 콜라이더에 걸리지 않도록 대상 방향 수평 전방으로 이동.
            float offset = BonemassConfig.ProjectileSpawnOffsetDistance.Value;
            Vector3 pos  = __instance.transform.position;
            // The projectile is moved before recording and solving, so the grace check and the
            // trajectory both start from the shifted point.
            __instance.transform.position = pos + direction * offset;

            BonemassProjectileLaunchTracker.Record(
                __instance.gameObject.GetInstanceID(),
                __instance.transform.position);

            if (target != null)
            {
                Vector3 origin = __instance.transform.position;
                Vector3 aimPos = target.GetCenterPoint()
                    + Vector3.up * BonemassConfig.ProjectileAimHeightOffset.Value;

                // Solving from the shifted origin to the raised aim point makes the arc end on
                // that point whatever the vanilla speed was; the flight time output is discarded.
                velocity = SolveExactLaunchVelocity(origin, aimPos,
                    __instance.m_gravity, out _);
            }

            Plugin.Log.LogInfo($"[Bonemass:투사체개선] blunt={hitData.m_damage.m_blunt:F0} / " +
                $"poison={hitData.m_damage.m_poison:F0} / " +
                "sticky=" + (sticky != null ? sticky.m_name : "미생성") + " / " +
                $"pushForce={hitData.m_pushForce:F1}(vanilla원본 확인용) / attacker={hitData.m_attacker}");
        }

        /// <summary>중력 g를 받는 포물선에서 시작점 P0에서
        /// 도착점 P1에 정확히 도달하는 발사 속도를 푼다.
        /// 수평거리/기본수평속도로 비행시간 t를 정하고, 수직은 y = y0 + vy*t - ½g t² 를
        /// vy = (y1 - y0 + ½ g t²) / t 로 거꾸로 푼다.
        /// (비행시간 하한은 극단치 방지)</summary>
        private static Vector3 SolveExactLaunchVelocity(Vector3 spawnPos, Vector3 targetPos,
                                                        float gravity, out float flightTime)
        {
            Vector3 delta = targetPos - spawnPos;
            Vector3 horizDelta = new Vector3(delta.x, 0f, delta.z);
            float horizDist = horizDelta.magnitude;

            // Horizontal speed is floored at 0.01 so a zero or negative multiplier cannot cause a
            // division by zero.
            float horizSpeed = Mathf.Max(0.01f,
                BaseHorizontalSpeed * BonemassConfig.ProjectileSpeedMult.Value);
            flightTime = Mathf.Max(MinFlightTime, horizDist / horizSpeed);

            Vector3 vel = horizDelta / flightTime;
            // Solves y1 = y0 + vy·t − ½g·t² for vy; example: height change 0, gravity 10, t 2
            // gives vy = (0 + 0.5·10·4) / 2 = 10.
            vel.y = (delta.y + 0.5f * gravity * flightTime * flightTime) / flightTime;
            return vel;
        }

        private static Player FindNearestPlayer(Vector3 origin)
        {
            Player closest = null;
            float closestDist = float.MaxValue;
            // Linear scan; null or dead players are skipped, and on equal distances the first one
            // found is kept.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float dist = Vector3.Distance(p.transform.position, origin);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = p;
                }
            }
            return closest;
        }

        [HarmonyPostfix]
        public static void Postfix(Projectile __instance, Character owner)
        {
            if (owner == null) return;
            if (Utils.GetPrefabName(owner.gameObject) != "Bonemass") return;
            // Runs after vanilla Setup, so the handler receives the projectile with every change
            // above already applied.
            BonemassBonusSpawnHandler.TryRegister(owner, __instance);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class BonemassProjectileOnHitPatch
    {
        private static readonly FieldInfo s_ownerField =
            AccessTools.Field(typeof(Projectile), "m_owner");

        [HarmonyPrefix]
        public static bool Prefix(Projectile __instance, Collider collider, out bool __state)
        {
            // Defaults to true so that every path that lets vanilla OnHit run also lets the
            // postfix run.
            __state = true;

            Character owner = s_ownerField?.GetValue(__instance) as Character;
            if (owner == null || collider == null) return true;
            if (Utils.GetPrefabName(owner.gameObject) != "Bonemass") return true;

            // Only hits on a collider belonging to the owning boss are filtered; all other hits
            // reach vanilla OnHit unchanged.
            if (collider.GetComponentInParent<Character>() == owner)
            {
                // 비행 시작 직후 grace window 내 자기 콜라이더 히트만 vanilla OnHit 스킵.
                // 스폰 오프셋(SpawnOffsetDistance)으로도 걸러지지 않는 경우를 위한 안전망.
                if (BonemassProjectileLaunchTracker.IsWithinGrace(
                        __instance.gameObject.GetInstanceID(),
                        __instance.transform.position))
                {
                    Plugin.Log.LogInfo("[Bonemass:착탄필터] 자기 콜라이더 히트(발사 직후 유예 구간) — OnHit 스킵");
                    __state = false;
                    // Returning false skips vanilla OnHit; Harmony still runs the postfix, and the
                    // false state makes it return at once, so the launch record and bonus spawn
                    // are left untouched.
                    return false;
                }
                Plugin.Log.LogInfo("[Bonemass:착탄필터] 자기 콜라이더 히트지만 유예 구간 지남 — vanilla OnHit 정상 실행");
            }
            return true;
        }

        [HarmonyPostfix]
        public static void Postfix(Projectile __instance, Collider collider,
                                   Vector3 hitPoint, bool __state)
        {
            // Skipped self-hits stop here, so forgetting and bonus spawning happen only for hits
            // that vanilla processed.
            if (!__state) return;
            int instanceId = __instance.gameObject.GetInstanceID();
            // Drops the launch record after a processed hit, then passes the projectile ID, hit
            // point and collider on for a possible bonus spawn.
            BonemassProjectileLaunchTracker.Forget(instanceId);
            BonemassBonusSpawnHandler.TrySpawnOnHit(instanceId, hitPoint, collider);
        }

    }
}
