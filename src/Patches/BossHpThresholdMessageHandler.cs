/*
 * Shows each configured boss message once when that boss's health falls to its threshold, checking
 * every 0.5 seconds from a Tick called each frame. Each entry pairs a prefab name with a ZDO key
 * and config getters that are read fresh on every pass. For each living matching character that
 * has a ZDO, a true key means skip. Otherwise, at or below the threshold, the owner sets the key
 * and forces a ZDO send, and this client shows the message at most once per instance and key
 * through a local set. Once the flag is true, no client shows that message again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 보스 체력이 설정값(%) 이하로 떨어지면 메시지 1회 출력
    // - 여러 클라이언트에서 중복 발동하지 않도록 ZDO(bool)에 "전송했음"을 기록한다
    //   (소유자가 Set 후 ForceSendZDO로 전파)
    internal static class BossHpThresholdMessageHandler
    {
        /// <summary>
        /// The checks run at most twice per second.
        /// </summary>
        private const float TickInterval = 0.5f;
        private static float s_nextTick = 0f;

        // 이 클라이언트가 실제 메시지 표시까지 마친 [보스 인스턴스 ID, zdoKey]
        // ZDO 플래그가 전파되기 전에도 같은 클라이언트에서 중복 출력되지 않도록 로컬로 차단한다.
        private static readonly HashSet<(int, string)> s_locallyShown = new HashSet<(int, string)>();

        // 보스 프리팹명, 전용 ZDO 키, 임계값, 메시지 — 확장 시 여기만 추가
        private static readonly (string prefab, string zdoKey, Func<float> threshold, Func<string> message)[] s_entries = new[]
        {
            ("GoblinKing", "bossadd_hpmsg_yagluth_beam",         new Func<float>(() => YagluthConfig.BeamHPThreshold.Value),             new Func<string>(() => YagluthConfig.BeamHPThresholdMessage.Value)),
            ("GoblinKing", "bossadd_hpmsg_yagluth_curse",        new Func<float>(() => YagluthConfig.CurseHPThreshold.Value),            new Func<string>(() => YagluthConfig.CurseHPThresholdMessage.Value)),
            ("GoblinKing", "bossadd_hpmsg_yagluth_meteor",       new Func<float>(() => YagluthConfig.MeteorHPThreshold.Value),           new Func<string>(() => YagluthConfig.MeteorHPThresholdMessage.Value)),
            ("GoblinKing", "bossadd_hpmsg_yagluth_forcedpattern", new Func<float>(() => YagluthConfig.ForcedPatternHPThreshold.Value),    new Func<string>(() => YagluthConfig.ForcedPatternHPThresholdMessage.Value)),
            ("Dragon",     "bossadd_hpmsg_moder_airbreath",      new Func<float>(() => ModerConfig.AirBreathHPThreshold.Value),          new Func<string>(() => ModerConfig.AirBreathHPThresholdMessage.Value)),
            ("Dragon",     "bossadd_hpmsg_moder_fear",           new Func<float>(() => ModerConfig.FearHPThreshold.Value),               new Func<string>(() => ModerConfig.FearHPThresholdMessage.Value)),
        };

        public static void Tick()
        {
            if (Time.time < s_nextTick) return;
            s_nextTick = Time.time + TickInterval;

            foreach (var (prefab, zdoKey, thresh, msg) in s_entries)
            {
                float threshold = thresh();
                // 100% 이상이면 이 보스 항목 건너뜀
                if (threshold >= 100f) continue;

                string message = msg();

                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null) continue;
                    if (character.IsDead()) continue;
                    if (Utils.GetPrefabName(character.gameObject) != prefab) continue;

                    ZNetView nv = character.GetComponent<ZNetView>();
                    ZDO zdo = nv != null ? nv.GetZDO() : null;
                    if (zdo == null) continue;

                    // The component's instance ID plus the ZDO key, so one boss can show each of
                    // its messages separately.
                    var sentKey = (character.GetInstanceID(), zdoKey);

                    // 이미 어떤 클라이언트에서든 1회 전송 완료 → 무시
                    if (zdo.GetBool(zdoKey)) continue;

                    float maxHP = character.GetMaxHealth();
                    if (maxHP <= 0f) continue;

                    float hpPercentage = (character.GetHealth() / maxHP) * 100f;

                    // 임계값 초과 → 아직 발동하지 않음
                    if (hpPercentage > threshold) continue;

                    // 임계값 이하 도달 → 소유자가 플래그 Set 후 전파
                    if (character.IsOwner())
                    {
                        zdo.Set(zdoKey, true);
                        ZDOMan.instance?.ForceSendZDO(character.GetZDOID());
                    }

                    // 메시지 출력은 이 클라이언트당 1회
                    if (!string.IsNullOrEmpty(message) && s_locallyShown.Add(sentKey))
                    {
                        MessageHud.instance?.ShowMessage(
                            MessageHud.MessageType.Center,
                            message);

                        Plugin.Log.LogInfo(
                            $"[{prefab}:HP%도달] '{message}' (체력 {hpPercentage:F1}% ≤ {threshold:F0}%)");
                    }
                }
            }
        }
    }
}
