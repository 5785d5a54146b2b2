/*
 * Shows a phase message each time a boss's health falls to its threshold, checking every 0.5
 * seconds. The sent marks are kept only on this client and keyed by gameObject instance ID. A mark
 * is cleared when health rises above the threshold again or the boss is dead, so the message can
 * repeat. Entries with an empty message are skipped.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// 보스 체력이 임계값(%) 이하로 떨어지면 페이즈 전환 텍스트 메시지 출력
    /// 0.5초 간격으로 체크
    internal static class BossPhaseMessageHandler
    {
        private const float TickInterval = 0.5f;
        private static float s_nextTick = 0f;

        /// <summary>
        /// gameObject instance IDs of bosses that have already shown their message on this client.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> s_messageSent = new();

        // 보스 프리팹명, 메시지, 임계값
        private static readonly (string prefab, System.Func<string> message, System.Func<float> threshold)[] s_bosses = new (string prefab, System.Func<string> message, System.Func<float> threshold)[]
        {
            ("Eikthyr", () => EikthyrSummonConfig.PhaseMessage.Value,      () => EikthyrSummonConfig.PhaseMessageHP.Value),
            ("Bonemass", () => BonemassConfig.PhaseMessage.Value,     () => BonemassConfig.PhaseMessageHP.Value),
            ("gd_king", () => TheElderConfig.PhaseMessage.Value,        () => TheElderConfig.PhaseMessageHP.Value),
            ("Dragon", () => ModerConfig.AirBreathPhaseMessage.Value, () => ModerConfig.AirBreathPhaseMessageHP.Value), // 모더: 공중 브레스 페이즈 메시지 (HP 임계값 도달 시 로컬 1회)
        };

        public static void Tick()
        {
            if (Time.time < s_nextTick) return;
            s_nextTick = Time.time + TickInterval;

            // The message and threshold getters run on every pass, so config changes apply without
            // a restart.
            foreach (var (prefab, message, threshold) in s_bosses)
            {
                string msg = message();
                if (string.IsNullOrEmpty(msg)) continue;

                float th = threshold();

                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null) continue;
                    if (Utils.GetPrefabName(character.gameObject) != prefab) continue;

                    int instanceKey = character.gameObject.GetInstanceID();

                    float maxHP = character.GetMaxHealth();
                    if (maxHP <= 0f) continue;

                    if (character.IsDead())
                    {
                        // A dead boss's mark is removed so the set does not keep it.
                        s_messageSent.Remove(instanceKey);
                        continue;
                    }

                    float hpPercentage = (character.GetHealth() / maxHP) * 100f;

                    // 임계값 초과로 회복 시 초기화
                    if (s_messageSent.Contains(instanceKey) && hpPercentage > th)
                        s_messageSent.Remove(instanceKey);

                    // 임계값 도달 시 1회 메시지 출력
                    if (!s_messageSent.Contains(instanceKey) && hpPercentage <= th)
                    {
                        s_messageSent.Add(instanceKey);

                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg);

                        Plugin.Log.LogInfo(
                            $"[{prefab}:PhaseMessage] '{msg}' (체력 {hpPercentage:F1}%)");
                    }
                }
            }
        }
    }
}
