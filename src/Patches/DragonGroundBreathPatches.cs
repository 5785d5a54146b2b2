/*
 * Zeroes the damage, push and stagger of a grounded Dragon's ground breath by pairing two patches
 * that share one set of armed IDs. The DoMeleeAttack prefix checks that the attack is
 * "attack_breath" from a Dragon that is not flying, adds the dragon's gameObject instance ID to
 * the set and starts a handler session. The Damage prefix then blanks every hit whose attacker is
 * in the set. The postfix removes the ID again once DoMeleeAttack returns, so the ID is armed only
 * between the two, and __state is what carries it across.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 모더 지상 브레스(attack_breath)의 데미지를 0으로 만든다
    // - 불덩이는 SEDragonHot.OnCollisionEnter에서 HitArea.AddHit → Character.Damage로 들어오므로,
    //   Character.Damage Prefix에서 공격자==모더인 경우 데미지를 0으로 덮어쓰면 1·2차 데미지 모두 차단됨
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class DragonGroundBreathDamageNullifyPatch
    {
        /// <summary>
        /// Instance IDs of dragons whose hits are currently zeroed; as a set, arming the same ID
        /// twice still leaves a single entry that one Disarm clears.
        /// </summary>
        private static readonly HashSet<int> s_armed = new HashSet<int>();

        public static void Arm(int dragonId)    => s_armed.Add(dragonId);
        public static void Disarm(int dragonId) => s_armed.Remove(dragonId);

        [HarmonyPrefix]
        public static void Prefix(HitData hit)
        {
            // Fast exit for the usual case, because this prefix runs on every Damage call in the
            // game.
            if (s_armed.Count == 0 || hit == null) return;

            Character attacker = hit.GetAttacker();
            if (attacker == null) return;
            // Matching uses the attacker's gameObject instance ID, which is the same ID the
            // intercept prefix arms, so hits from any other character pass through untouched.
            if (!s_armed.Contains(attacker.gameObject.GetInstanceID())) return;

            // Every damage type is cleared one by one, so no element is left to deal damage.
            hit.m_damage.m_damage    = 0f;
            hit.m_damage.m_blunt     = 0f;
            hit.m_damage.m_slash     = 0f;
            hit.m_damage.m_pierce    = 0f;
            hit.m_damage.m_chop      = 0f;
            hit.m_damage.m_pickaxe   = 0f;
            hit.m_damage.m_fire      = 0f;
            hit.m_damage.m_frost     = 0f;
            hit.m_damage.m_lightning = 0f;
            hit.m_damage.m_poison    = 0f;
            hit.m_damage.m_spirit    = 0f;

            // Push force and stagger are cleared too, so the hit causes no knockback or stagger.
            hit.m_pushForce         = 0f;
            hit.m_staggerMultiplier = 0f;
        }
    }

    // attack_breath(지상 브레스) 발동 시 체류 장판 소환 세션을 시작한다
    // - DoMeleeAttack 호출부가 RPC_Attack(방장) / UpdateAttaching(클라) 두 곳이라 RPC_Attack에만 걸면 동작 불확실.
    //   UseStamina()==false(스태미너 면제) 분기에서 RPC_Attack을 거치지 않고 클라에서 DoMeleeAttack을 바로 호출하므로
    //   Attack.DoMeleeAttack 자체에 패치해 객체 생성 후 모든 호출 경로를 커버한다.
    //   RPC_Attack/UpdateAttaching 중복은 DragonGroundBreathHandler.StartSession의 모더별 중복 가드가 보호한다.
    //   (애니메이션 이벤트 attack() 재호출 경로는 UseStamina가 true라 RPC_Attack(else)→DoMeleeAttack 경로이므로 본 패치에 잡힌다)
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class DragonGroundBreathInterceptPatch
    {
        private const string GroundBreathAnimation = "attack_breath";

        /// <summary>
        /// Reflection handle for Attack's m_character; if the field is not found this is null and
        /// the ?. below makes the prefix return early.
        /// </summary>
        private static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");

        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out int __state)
        {
            // __state stays 0 on every early return, which the postfix reads as "nothing armed".
            __state = 0;
            if (!ModerConfig.GroundBreathEnabled.Value) return;

            Character character = s_charField?.GetValue(__instance) as Character;
            if (character == null) return;
            if (Utils.GetPrefabName(character.gameObject) != "Dragon") return;
            if (character.IsFlying()) return; // 공중 브레스는 별도 메커닉으로 두므로 지상 체류 소환을 씌우지 않음
            // Only the exact "attack_breath" animation is handled; every other melee attack leaves
            // __state at 0.
            if (__instance.m_attackAnimation != GroundBreathAnimation) return;

            DragonGroundBreathHandler.LogOriginalDamageOnce(__instance);

            int id = character.gameObject.GetInstanceID();
            // Storing the ID in __state makes Harmony hand the same value to Postfix for this
            // call.
            __state = id;
            DragonGroundBreathDamageNullifyPatch.Arm(id);
            DragonGroundBreathHandler.StartSession(character);
        }

        [HarmonyPostfix]
        public static void Postfix(int __state)
        {
            // Runs after the original DoMeleeAttack has finished, so the ID stays armed for the
            // whole original call.
            if (__state != 0)
                DragonGroundBreathDamageNullifyPatch.Disarm(__state);
        }
    }
}
