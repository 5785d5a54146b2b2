/*
 * Each tick, finds living instances of the boss prefab owned by this instance that have fallen to
 * or below the configured health percentage and carry no triggered flag in their ZDO, and asks
 * YagluthForcedTauntClone to try the taunt. Tick first lets the clone class settle pending
 * attempts, then starts new ones, retrying every tick until one is confirmed. Confirmation arrives
 * through the OnForcedTauntTriggered event, subscribed once in Init. Its handler writes the flag,
 * pushes the ZDO and clears this class's per-boss wait bookkeeping, so Tick skips that boss from
 * then on.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 강제 포효(taunt) 체력 조건 폴링 + 확정 시점(ZDO 기록) 처리.
    /// 
    /// OnForcedTauntTriggered(YagluthForcedTauntClone이 확정 성공을 알림)를 구독하여
    /// 보스 ZDO에 발동 완료 키를 true로 기록하고 ForceSendZDO로 즉시 전송한다.
    /// 기록된 보스는 이후 다시 시도하지 않는다.
    /// </summary>
    internal static class YagluthForcedPatternHandler
    {
        /// <summary>
        /// Kept in the boss's ZDO rather than in memory, so the flag travels with the boss's
        /// network data.
        /// </summary>
        private const string ZdoKeyTriggered = "bossadd_yagluth_forcedpattern_triggered";

        private static bool s_initialized;

        public static void Init()
        {
            // Prevents a second Init from subscribing again, which would run the handler twice for
            // one success.
            if (s_initialized) return;
            s_initialized = true;
            YagluthForcedTauntClone.OnForcedTauntTriggered += OnConfirmedTriggered;
            Plugin.Log.LogInfo("[GoblinKing:강제패턴] OnForcedTauntTriggered 구독 등록 완료.");
        }

        /// <summary>확정 발동(OnAttackTrigger 확인) 알림 처리 — 플래그 기록 + 메시지 + 로그.</summary>
        /// <param name="boss">발동한 보스.</param>
        private static void OnConfirmedTriggered(Character boss)
        {
            // The event passes any humanoid, so only the boss prefab is recorded.
            if (boss == null || Utils.GetPrefabName(boss.gameObject) != "GoblinKing") return;
            ZNetView nview = boss.GetComponent<ZNetView>();
            var zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null) return;

            zdo.Set(ZdoKeyTriggered, true);          // 발동 완료 기록 — 이후 재시도 안 함
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID()); // 즉시 전송
            // Wait bookkeeping is cleared so the 5- and 20-second delay logs would start fresh if
            // this boss object ever waited again.
            s_pendingSince.Remove(boss.gameObject.GetInstanceID());
            s_logged5s.Remove(boss.gameObject.GetInstanceID());
            s_logged20s.Remove(boss.gameObject.GetInstanceID());

            if (!string.IsNullOrEmpty(YagluthConfig.ForcedPatternMessage.Value))
            {
                // 화면 중앙 메시지
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, YagluthConfig.ForcedPatternMessage.Value, 0, null, false, true);
            }

            float max = boss.GetMaxHealth();
            // A maximum of zero reports 0% instead of dividing by zero.
            float percent = max > 0f ? boss.GetHealth() / max * 100f : 0f;
            Plugin.Log.LogInfo("[GoblinKing:강제패턴] 클론 포효 강제 발동 최종 확정(ZDO 기록) — 체력 " + percent.ToString("F1") + "%");
        }

        // 대기 조건 충족(체력 임계값 이하, ZDO 기록 전) 진입 시각
        private static readonly Dictionary<int, float> s_pendingSince = new Dictionary<int, float>();
        // 대기 지연 로그 기록 여부 (5초 1회, 20초 1회 — 로그 스팸 방지)
        private static readonly HashSet<int> s_logged5s = new HashSet<int>();
        private static readonly HashSet<int> s_logged20s = new HashSet<int>();

        /// <summary>
        /// 매 프레임 호출. 대기 중인 강제 포효 판정 폴링 + 체력 조건 충족 시 발동 시도.
        /// </summary>
        public static void Tick()
        {
            // Runs before the enabled check, so attempts already in flight are still settled and
            // restored after the feature is switched off.
            YagluthForcedTauntClone.MonitorPending();

            if (!YagluthConfig.ForcedPatternEnabled.Value) return;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead()) continue;
                if (Utils.GetPrefabName(character.gameObject) != "GoblinKing") continue;
                // Non-owners skip, so the attempt and the later ZDO write happen on the owning
                // instance.
                if (!character.IsOwner()) continue;

                ZNetView nview = character.GetComponent<ZNetView>();
                var zdo = nview != null ? nview.GetZDO() : null;
                if (zdo == null) continue;

                if (zdo.GetBool(ZdoKeyTriggered, false)) continue;

                float max = character.GetMaxHealth();
                if (max <= 0f) continue;
                float percent = character.GetHealth() / max * 100f;
                // Example: a threshold of 30 with 900 of 3000 health gives 30.0, which is not
                // above 30, so the attempt goes ahead.
                if (percent > YagluthConfig.ForcedPatternHPThreshold.Value) continue;

                int charId = character.gameObject.GetInstanceID();
                // The start time is set only on first entry and kept across retries, so the delay
                // measures the whole wait, not the latest attempt.
                if (!s_pendingSince.ContainsKey(charId))
                {
                    s_pendingSince[charId] = Time.time;
                    Plugin.Log.LogInfo("[GoblinKing:강제패턴] 체력 " + percent.ToString("F1") + "% 도달 — 클론 포효 발동 대기 시작(안전 윈도우 대기).");
                }

                // The return value is ignored: pending, cooling down or busy all return false and
                // are simply retried next tick.
                YagluthForcedTauntClone.TryForceTaunt(character);

                // 발동 대기 지연 감지 — 확정될 때까지 계속 시도함.
                float pendingSeconds = Time.time - s_pendingSince[charId];
                // HashSet.Add is true only the first time, so each delay message is logged once
                // per boss until a confirmed success clears the set.
                if (pendingSeconds >= 5f && s_logged5s.Add(charId))
                    Plugin.Log.LogInfo("[GoblinKing:강제패턴] " + pendingSeconds.ToString("F0") + "초째 확정 발동 대기 중(공격/회피 중이거나 발동이 "
                        + "반복 취소되는 것으로 추정) — 계속 재시도함.");
                if (pendingSeconds >= 20f && s_logged20s.Add(charId))
                    Plugin.Log.LogWarning("[GoblinKing:강제패턴] " + pendingSeconds.ToString("F0") + "초째 확정 발동 못 함 — 비정상적으로 오래 대기 중. 계속 재시도하나 원인 확인 필요.");
            }
        }
    }
}
