/*
 * Reshapes a beam attack's projectile bursts into more, faster shots over about the same time,
 * then restores the original values, with no more bursts than were fired, when the sequence
 * ends. ConfigureBurstsForBeam saves the original burst count and interval in s_pending, keyed by
 * the Attack, and writes the new values; while that entry exists, IsBeamAttack is true. After
 * each UpdateProjectile, a postfix fires shots that frame delays left behind. Once the fired
 * count reaches the target, it restores the values and ends the steering session. A postfix on
 * Stop does the same when the attack is cut short.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthBeamFireRatePatch
    {
        private static readonly FieldInfo s_burstsField = AccessTools.Field(typeof(Attack), "m_projectileBursts");
        private static readonly FieldInfo s_intervalField = AccessTools.Field(typeof(Attack), "m_burstInterval");
        private static readonly FieldInfo s_burstsFiredField = AccessTools.Field(typeof(Attack), "m_projectileBurstsFired");
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");

        private static readonly MethodInfo s_fireBurstMethod = AccessTools.Method(typeof(Attack), "FireProjectileBurst");
        /// <summary>
        /// Calls the private FireProjectileBurst directly and is used only for catch-up shots; it
        /// is null if the method was not found, which turns catch-up off.
        /// </summary>
        private static readonly Action<Attack> s_fireBurstDelegate =
            s_fireBurstMethod != null ? AccessTools.MethodDelegate<Action<Attack>>(s_fireBurstMethod) : null;

        /// <summary>
        /// Each kind of failure is logged only once per run instead of every frame.
        /// </summary>
        private static bool s_delegateFailLogged;
        private static bool s_catchUpErrorLogged;

        private const float MinInterval = 0.02f;
        /// <summary>
        /// Limits how many shots a single long frame can release at once.
        /// </summary>
        private const int MaxCatchUpPerFrame = 30;

        private sealed class Restore
        {
            public int OrigBursts;
            public float OrigInterval;
            public float NewInterval;
            public float StartTime;
            public bool CatchUpDisabled;
            /// <summary>
            /// Running totals used only by the final log lines.
            /// </summary>
            public int TotalCatchUpEvents;
            public int TotalCatchUpShots;
        }

        private static readonly Dictionary<Attack, Restore> s_pending = new Dictionary<Attack, Restore>();

        public static bool IsBeamAttack(Attack attack) => attack != null && s_pending.ContainsKey(attack);

        public static float ConfigureBurstsForBeam(Attack attack)
        {
            // Without the fields nothing is changed and no entry is stored; 2 s is returned as the
            // fire time for the session timeout.
            if (s_burstsField == null || s_intervalField == null || attack == null) return 2f;

            if (s_fireBurstDelegate == null && !s_delegateFailLogged)
            {
                s_delegateFailLogged = true;
                Plugin.Log.LogError("[GoblinKing:빔] FireProjectileBurst 델리게이트 생성 실패 — 프레임 지연 보정(몰아쏘기)이 비활성화됩니다(빔 발사 자체·완료/중단 감지는 정상 동작). FireRateMultiplier가 큰 값일 때 발사 수가 목표에 못 미칠 수 있음.");
            }

            // A null field value falls back to one burst and 0.1 s.
            int origBursts = (int)(s_burstsField.GetValue(attack) ?? 1);
            float origInterval = (float)(s_intervalField.GetValue(attack) ?? 0.1f);
            float vanillaTotal = origBursts * origInterval;

            float m = Mathf.Max(0.01f, YagluthConfig.BeamFireRateMultiplier.Value);
            float newInterval = Mathf.Max(MinInterval, origInterval / m);
            // Example: 10 bursts at 0.2 s (2 s) with multiplier 4 become 40 bursts at 0.05 s,
            // still 2 s. With multiplier 20, the 0.01 s interval is raised to 0.02 s while bursts
            // become 200, so the sequence lasts 4 s.
            int newBursts = Mathf.Max(1, Mathf.RoundToInt(origBursts * m));

            // StartTime anchors the catch-up timing in the UpdateProjectile postfix.
            s_pending[attack] = new Restore
            {
                OrigBursts = origBursts,
                OrigInterval = origInterval,
                NewInterval = newInterval,
                StartTime = Time.time,
            };
            s_burstsField.SetValue(attack, newBursts);
            s_intervalField.SetValue(attack, newInterval);
            Plugin.Log.LogInfo(
                $"[GoblinKing:빔] 발사 시퀀스 재구성 — vanilla({origBursts}회×{origInterval}s=" +
                $"{vanillaTotal:F1}s) → ({newBursts}회×{newInterval:F3}s=" +
                $"{newBursts * newInterval:F1}s), FireRateMultiplier={m}");
            // The original duration, not the new one, sizes the steering session's safety timeout.
            return vanillaTotal;
        }

        private static void CleanupAndRestore(Attack attack, Restore r, string reason)
        {
            // Restores the originals and drops the entry so IsBeamAttack turns false, then ends
            // the boss's steering session if the character field can be read. The burst count
            // never goes back above the shots fired, or the attack's own loop would fire again.
            int fired = (int)(s_burstsFiredField?.GetValue(attack) ?? r.OrigBursts);
            s_burstsField?.SetValue(attack, Mathf.Min(r.OrigBursts, fired));
            s_intervalField?.SetValue(attack, r.OrigInterval);
            s_pending.Remove(attack);
            if (s_charField?.GetValue(attack) is Character character)
                YagluthBeamHandler.TryEndSessionNow(character, reason);
        }

        [HarmonyPatch(typeof(Attack), "UpdateProjectile")]
        private static class CompletionPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Attack __instance)
            {
                // Only Attacks registered by ConfigureBurstsForBeam are handled.
                if (!s_pending.TryGetValue(__instance, out var r)) return;
                if (s_burstsFiredField == null || s_burstsField == null) return;

                int fired = (int)(s_burstsFiredField.GetValue(__instance) ?? 0);
                int target = (int)(s_burstsField.GetValue(__instance) ?? 0);

                // 프레임 지연으로 목표 발사 시각보다 늦게 불렸다면 밀린 만큼 한꺼번에 보충한다.
                // 호출이 실패하면 이 세션에서는 몰아쏘기를 비활성화한다.
                if (fired < target && s_fireBurstDelegate != null && !r.CatchUpDisabled)
                {
                    float elapsed = Time.time - r.StartTime;
                    // Expected count is one shot at StartTime plus one per NewInterval since,
                    // capped at target. E.g. 0.33 s at 0.05 s gives floor(6.6) + 1 = 7; with 4
                    // already fired, three shots go out now.
                    int idealByNow = Mathf.Min(target, Mathf.FloorToInt(elapsed / r.NewInterval) + 1);
                    int dispatched = 0;
                    try
                    {
                        while (fired < idealByNow && fired < target && dispatched < MaxCatchUpPerFrame)
                        {
                            s_fireBurstDelegate(__instance);
                            fired++;
                            dispatched++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shots fired before the exception are still counted in dispatched and
                        // written back below.
                        r.CatchUpDisabled = true;
                        if (!s_catchUpErrorLogged)
                        {
                            s_catchUpErrorLogged = true;
                            Plugin.Log.LogError(
                                "[GoblinKing:빔] 몰아쏘기 호출 실패 — 이 세션은 몰아쏘기 없이 진행됨(빔 발사 자체는 " +
                                $"정상, 프레임 지연 보정만 비활성화). 매 프레임 재시도하지 않음. {ex}");
                        }
                    }

                    if (dispatched > 0)
                    {
                        // The fired-burst field is updated so the attack's own count includes the
                        // extra shots.
                        s_burstsFiredField.SetValue(__instance, fired);
                        r.TotalCatchUpEvents++;
                        r.TotalCatchUpShots += dispatched;
                    }
                }

                // At the target, the counters are copied into locals for the log before cleanup
                // removes the entry.
                if (fired < target) return;

                int evs = r.TotalCatchUpEvents, shots = r.TotalCatchUpShots;
                CleanupAndRestore(__instance, r, "발사시퀀스완료");
                Plugin.Log.LogInfo(
                    $"[GoblinKing:빔] 발사 시퀀스 완료 — 목표 {target}발/실제 {fired}발, " +
                    $"몰아쏘기 {evs}회(총 {shots}발 보정) — vanilla 원본값 복원");
            }
        }

        [HarmonyPatch(typeof(Attack), "Stop")]
        private static class StopCleanupPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Attack __instance)
            {
                // A Stop while the entry still exists means the sequence was cut short; the same
                // cleanup restores the values and ends steering.
                if (!s_pending.TryGetValue(__instance, out var r)) return;
                int fired = (int)(s_burstsFiredField?.GetValue(__instance) ?? 0);
                int target = (int)(s_burstsField?.GetValue(__instance) ?? 0);
                int evs = r.TotalCatchUpEvents, shots = r.TotalCatchUpShots;
                CleanupAndRestore(__instance, r, "공격중단(Stop)");
                Plugin.Log.LogInfo(
                    $"[GoblinKing:빔] Attack.Stop() 감지 — 발사 시퀀스 중단({fired}/{target}발, " +
                    $"몰아쏘기 {evs}회/{shots}발), vanilla 원본값 복원");
            }
        }
    }
}
