/*
 * Forces the boss into its taunt attack and then watches that attack until it fires, is cancelled
 * or times out. TryForceTaunt swaps a taunt item's shared data for a marked copy and calls the
 * AI's private attack routine. It then records the attempt in s_pending, keyed by the boss
 * object's instance ID. The OnAttackTrigger prefix calls NotifyCloneFired when a marked attack
 * fires, and MonitorPending, run each tick, settles every pending attempt through FinishAttempt.
 * FinishAttempt restores the item and weapon and raises OnForcedTauntTriggered only on success.
 * While an entry exists, IsPending lets the stagger prefix block staggers, and one marked copy
 * built from the item's drop prefab serves every boss.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 보스의 강제 포효(taunt 패턴) — 핵심 모듈.
    /// 
    /// taunt 아이템의 드롭 프리팹을 독립 GameObject로 클론(DDOL, 비활성, ObjectDB/ZNetScene 미등록)하고,
    /// 클론 SharedData의 m_attack/m_secondaryAttack의 m_raiseSkillAmount를 마커값(-31337)으로 표시한다.
    /// 시도 시 taunt 아이템의 m_shared를 클론 것으로 잠시 바꾼 뒤 MonsterAI.DoAttack을 호출하고,
    /// 성공하면 대기 목록에 올려 다음 중 하나로 판정한다:
    /// ① OnAttackTrigger 패치(YagluthTauntDetectPatch)가 마커가 붙은 Attack의 발동을 확인 = 확정 성공.
    /// ② 발동 확인 전에 m_attackDone=true가 됨 = 발동 전에 취소됨(실패, 재시도).
    /// ③ 안전 타임아웃(5초) 경과 = 비정상(실패, 재시도).
    /// 어느 경우든 m_shared와 장착 무기는 원복한다. 대기 중에는 스태거가 억제된다.
    /// </summary>
    internal static class YagluthForcedTauntClone
    {
        /// <summary>클론 Attack을 식별하는 센티넬. float 정밀도 오차 방지차 Approximately로 비교.</summary>
        private const float MarkerValue = -31337f;

        /// <summary>발동 대기 최대 시간(초). 초과 시 강제로 실패 처리하고 재시도.</summary>
        private const float PendingTimeoutSeconds = 5f;

        /// <summary>시도 후 재시도 쿨다운. 동일 프레임 반복 재시도 방지.</summary>
        private const float RetryCooldownSeconds = 0.3f;

        /// <summary>
        /// Reflection handles are resolved once when the class loads and any may be null; each use
        /// either checks for that directly or relies on TryForceTaunt refusing to start an attempt
        /// without the ones it needs.
        /// </summary>
        private static readonly FieldInfo s_raiseSkillField = AccessTools.Field(typeof(Attack), "m_raiseSkillAmount");
        private static readonly FieldInfo s_attackField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attack");
        private static readonly FieldInfo s_secAttackField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_secondaryAttack");
        private static readonly FieldInfo s_animField = AccessTools.Field(typeof(Attack), "m_attackAnimation");
        private static readonly FieldInfo s_currentAttackField = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private static readonly FieldInfo s_attackDoneField = AccessTools.Field(typeof(Attack), "m_attackDone");
        private static readonly MethodInfo s_doAttackMethod = AccessTools.Method(typeof(MonsterAI), "DoAttack", null, null);
        /// <summary>
        /// Bound as an open-instance delegate, so the private DoAttack is called like a plain
        /// function with the MonsterAI as first argument; it stays null when the method was not
        /// found, which TryForceTaunt treats as fully disabled.
        /// </summary>
        private static readonly Func<MonsterAI, Character, bool, bool> s_doAttackDelegate = s_doAttackMethod != null ? AccessTools.MethodDelegate<Func<MonsterAI, Character, bool, bool>>(s_doAttackMethod) : null;

        /// <summary>
        /// Each flag lets its error or warning be logged at most once for the life of the process,
        /// so a caller running every frame cannot flood the log.
        /// </summary>
        private static bool s_doAttackWarnLogged;
        private static bool s_findFailWarnLogged;
        private static bool s_reflectionWarnLogged;

        /// <summary>클론 SharedData 인스턴스(독립 프리팹 클론의 ItemDrop.m_itemData.m_shared). 인벤토리 아이템(ItemData)은 복제하지 않음 — 발동 후 원복.</summary>
        private static ItemDrop.ItemData.SharedData s_forcedTauntShared;

        /// <summary>
        /// Runs on first use of the class and only reports missing reflection targets; it blocks
        /// nothing, the gate at the top of TryForceTaunt does that.
        /// </summary>
        static YagluthForcedTauntClone()
        {
            if (s_doAttackMethod == null)
            {
                Plugin.Log.LogError("[GoblinKing:강제패턴] MonsterAI.DoAttack 메서드를 리플렉션으로 찾지 못함 — 강제 포효 기능이 전혀 작동하지 않습니다. vanilla 버전 변경으로 시그니처가 바뀌었을 수 있음.");
            }
            if (s_currentAttackField == null || s_attackDoneField == null)
            {
                Plugin.Log.LogError("[GoblinKing:강제패턴] Humanoid.m_currentAttack 또는 Attack.m_attackDone 필드를 찾지 못함 — 발동 확인/취소 감지가 불가능해 강제 포효가 항상 실패로 처리됩니다.");
            }
        }

        /// <summary>DoAttack 성공~발동 확인 대기 중인 시도. key=보스 인스턴스 ID.</summary>
        private sealed class PendingAttempt
        {
            /// <summary>
            /// Kept so FinishAttempt can restore equipment on the same humanoid after the entry has
            /// already left s_pending.
            /// </summary>
            public Humanoid Humanoid;
            public ItemDrop.ItemData TauntItem;
            public ItemDrop.ItemData OriginalEquipped;       // 호출 전 장착 무기(원복용). 없으면 null
            public ItemDrop.ItemData.SharedData OriginalShared; // 원복용
            public bool NeededEquip;                          // DoAttack 전에 직접 EquipItem함 → 원복 시 원래 무기 재장착 또는 해제
            public Attack AttackInstance;                     // DoAttack이 m_currentAttack에 배정한 Attack 인스턴스(진행도 추적·인스턴스 식별용)
            public float StartTime;                           // Time.time
            public bool ConfirmedFired;                       // OnAttackTrigger에서 실제 발동 확인됨
            public int StaggerSuppressedCount;                // 대기 중 스태거가 억제된 횟수(로그용)
        }

        /// <summary>Attack이 마커가 붙은 클론 Attack인지 여부.</summary>
        public static bool IsClonedTaunt(Attack attack)
        {
            // With the field missing no attack is ever treated as marked, so nothing can confirm
            // an attempt and only cancellation or timeout ends it.
            if (attack == null || s_raiseSkillField == null) return false;
            // The boxed value is used only if it really is a float; Approximately avoids a strict
            // equality test against the stored marker.
            if (s_raiseSkillField.GetValue(attack) is float value) return Mathf.Approximately(value, MarkerValue);
            return false;
        }

        /// <summary>
        /// 보스에 대해 강제 포효 시도가 발동 확인 대기 중인지 여부.
        /// </summary>
        public static bool IsPending(Character boss)
        {
            // Uses the GameObject instance ID, the same key TryForceTaunt stores under, so any
            // Character reference to the same boss object matches.
            return boss != null && s_pending.ContainsKey(boss.gameObject.GetInstanceID());
        }

        internal static void NotifySuppressedStagger(Character boss)
        {
            // Returns quietly when the boss has no pending attempt; the count feeds only log text.
            if (!s_pending.TryGetValue(boss.gameObject.GetInstanceID(), out PendingAttempt p)) return;
            p.StaggerSuppressedCount++;
            Plugin.Log.LogInfo("[GoblinKing:강제패턴] 클론 포효 대기 중 스태거 억제(면역) — 누적 " + p.StaggerSuppressedCount
                + "회 (데미지 자체는 그대로 적용됨, 애니메이션 중단만 억제).");
        }

        /// <summary>OnAttackTrigger 패치에서 호출 — 대기 중인 시도를 발동 확인됨으로 표시.</summary>
        internal static void NotifyCloneFired(Character boss)
        {
            // Only sets the flag; restoring the item and raising the event wait for the next
            // MonitorPending pass.
            if (s_pending.TryGetValue(boss.gameObject.GetInstanceID(), out PendingAttempt p))
            {
                p.ConfirmedFired = true;
            }
        }

        /// <summary>
        /// Holds at most one attempt per boss: TryForceTaunt refuses while an entry exists, and
        /// MonitorPending removes it once settled.
        /// </summary>
        private static readonly Dictionary<int, PendingAttempt> s_pending = new Dictionary<int, PendingAttempt>();
        /// <summary>
        /// Entries are overwritten but never removed, so the cooldown also spaces out a retry after
        /// a failed or cancelled attempt.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastAttemptTime = new Dictionary<int, float>();

        /// <summary>
        /// 강제 포효 발동 시도. 이미 대기 중이거나 조건 불충족이면 false 반환.
        /// YagluthForcedPatternHandler.Tick에서 체력 조건 충족 시 매 프레임 호출된다.
        /// </summary>
        public static bool TryForceTaunt(Character boss)
        {
            // All three are needed: the delegate to start the attack, the current-attack field to
            // snapshot it, and the done field to detect cancellation.
            if (s_doAttackDelegate == null || s_currentAttackField == null || s_attackDoneField == null)
            {
                if (!s_reflectionWarnLogged)
                {
                    s_reflectionWarnLogged = true;
                    Plugin.Log.LogError("[GoblinKing:강제패턴] 필수 리플렉션 대상 누락으로 강제 포효 완전 비활성화(생성자 로그 참고).");
                }
                return false;
            }

            int id = boss.gameObject.GetInstanceID();
            if (s_pending.ContainsKey(id)) return false;
            // Example: an attempt stamped at Time.time 10.0 blocks further calls until 10.3.
            if (s_lastAttemptTime.TryGetValue(id, out float last) && Time.time - last < RetryCooldownSeconds) return false;

            Humanoid humanoid = (boss as Humanoid) ?? boss.GetComponent<Humanoid>();
            if (humanoid == null) return false;
            if (humanoid.InAttack() || humanoid.InDodge()) return false; // 공격/회피 중에는 가로채지 않음

            // taunt 아이템 탐색 — 매번 인벤토리에서 찾는다.
            ItemDrop.ItemData tauntItem = FindTauntItem(humanoid);
            if (tauntItem == null)
            {
                if (!s_findFailWarnLogged)
                {
                    s_findFailWarnLogged = true;
                    Plugin.Log.LogWarning("[GoblinKing:강제패턴] anim='taunt'를 쓰는 인벤토리 아이템을 찾지 못함 — 강제 포효 비활성화.");
                }
                return false;
            }

            // 클론 SharedData는 한 번만 만들어 재사용한다.
            if (s_forcedTauntShared == null)
            {
                // Built from the first taunt item found and then reused for every later call and
                // every boss, since it is only created while the field is null.
                s_forcedTauntShared = CloneTauntShared(tauntItem.m_dropPrefab);
                // A failed clone leaves the field null, so the next call tries to build it again.
                if (s_forcedTauntShared == null) return false;
            }

            // The nearest living player becomes DoAttack's target; with none, the call ends before
            // the cooldown is stamped.
            Player target = FindClosestPlayer(boss.transform.position);
            if (target == null) return false;

            // Stamped before equipping or calling DoAttack, so attempts that fail at those steps
            // still wait out the cooldown.
            s_lastAttemptTime[id] = Time.time;

            ItemDrop.ItemData originalEquipped = humanoid.GetCurrentWeapon();
            // neededEquip records whether this call itself changes the equipment, so restoration
            // touches the weapon only in that case; a failed equip changes nothing and the call
            // gives up.
            bool neededEquip = !humanoid.IsItemEquiped(tauntItem);
            if (neededEquip && !humanoid.EquipItem(tauntItem, false)) return false;

            ItemDrop.ItemData.SharedData origShared = tauntItem.m_shared;
            // The item stays in the inventory and only its shared data reference is swapped, so
            // DoAttack builds its attack from the marked copy and the trigger patch can recognise
            // it.
            tauntItem.m_shared = s_forcedTauntShared;

            bool result;
            try
            {
                // An exception is treated like a false result and logged only once.
                result = s_doAttackDelegate(humanoid.GetComponent<MonsterAI>(), target, false);
            }
            catch (Exception ex)
            {
                result = false;
                if (!s_doAttackWarnLogged)
                {
                    s_doAttackWarnLogged = true;
                    Plugin.Log.LogError("[GoblinKing:강제패턴] MonsterAI.DoAttack 호출 실패 — " + ex);
                }
            }

            // With no pending entry to undo the swap later, the shared data and any equip are
            // restored here at once, in the same way FinishAttempt does.
            if (!result)
            {
                tauntItem.m_shared = origShared;
                if (neededEquip)
                {
                    if (originalEquipped != null) humanoid.EquipItem(originalEquipped, false);
                    else humanoid.UnequipItem(tauntItem, false);
                }
                return false;
            }

            // DoAttack이 m_currentAttack에 배정한 Attack 인스턴스를 스냅샷(다른 공격으로 교체되면 식별 가능).
            Attack attackInstance = s_currentAttackField.GetValue(humanoid) as Attack;

            // The attack snapshot taken just before lets MonitorPending tell this attack's
            // cancellation apart from another attack replacing it; if it is null, only the timeout
            // can end the attempt unconfirmed.
            s_pending[id] = new PendingAttempt
            {
                Humanoid = humanoid,
                TauntItem = tauntItem,
                OriginalEquipped = originalEquipped,
                OriginalShared = origShared,
                NeededEquip = neededEquip,
                AttackInstance = attackInstance,
                StartTime = Time.time
            };
            Plugin.Log.LogInfo("[GoblinKing:강제패턴] 클론 포효 시작됨(DoAttack 성공) — 직전 장착 무기="
                + (originalEquipped?.m_shared?.m_name ?? "(없음)") + ", "
                + "장비교체필요=" + neededEquip + " — 실제 발동(OnAttackTrigger) 확인 대기 중(원복은 확인 후, 스태거 면역 적용됨).");
            // True means the attack was started, not that it fired; the outcome is decided later
            // in MonitorPending.
            return true;
        }

        /// <summary>
        /// 대기 중인 시도를 폴링하여 발동 확인/취소/타임아웃을 판정하고 원복한다. Tick마다 호출.
        /// 발동 확인은 OnAttackTrigger 패치(YagluthTauntDetectPatch)가 ConfirmedFired=true로 세팅한다.
        /// ZDO 기록은 YagluthForcedPatternHandler에서.
        /// </summary>
        public static void MonitorPending()
        {
            if (s_pending.Count == 0) return;

            // Settled attempts are gathered first and removed after the loop, because a Dictionary
            // cannot be modified while it is being enumerated.
            List<(int id, PendingAttempt p, bool success, string reason)> finished = null;

            foreach (var kv in s_pending)
            {
                var p = kv.Value;

                // A confirmed firing counts as success even if the attack has since finished or
                // the timeout has passed.
                if (p.ConfirmedFired)
                {
                    (finished ?? (finished = new List<(int, PendingAttempt, bool, string)>())).Add(
                        (kv.Key, p, true, "OnAttackTrigger 확인됨"));
                    continue;
                }

                // 발동 확인 없이 m_attackDone=true가 되면 발동 전에 취소된 것으로 판정.
                bool aborted = p.AttackInstance != null && (bool)(s_attackDoneField.GetValue(p.AttackInstance) ?? false);

                // Example: an attempt started at 12.0 reaches the 5-second timeout at 17.0 if it
                // has neither fired nor finished by then.
                float elapsed = Time.time - p.StartTime;
                if (aborted)
                {
                    // The cause comparison of the current attack with the snapshot (null, another
                    // instance, or the same one) only shapes the log message; all three cases
                    // count as failure.
                    var cur = s_currentAttackField.GetValue(p.Humanoid) as Attack;
                    string why = cur == null ? "m_currentAttack이 null로 초기화됨(UnequipItem 경로로 추정)"
                               : !ReferenceEquals(cur, p.AttackInstance) ? "m_currentAttack이 다른 Attack 인스턴스로 교체됨(다른 공격이 새로 시작된 것으로 추정)"
                               : "동일 인스턴스지만 m_attackDone=true로 조기 종료(스태거 등 애니메이션 중단으로 추정)";
                    (finished ?? (finished = new List<(int, PendingAttempt, bool, string)>())).Add(
                        (kv.Key, p, false, "OnAttackTrigger 전에 종료됨 — " + why + ", 경과 " + elapsed.ToString("F2") + "s, "
                            + "대기 중 스태거 억제 " + p.StaggerSuppressedCount + "회"));
                }
                else if (elapsed >= PendingTimeoutSeconds)
                {
                    (finished ?? (finished = new List<(int, PendingAttempt, bool, string)>())).Add(
                        (kv.Key, p, false, "안전 타임아웃(" + PendingTimeoutSeconds.ToString("F0") + "초 경과, m_attackDone 여전히 false — 비정상)"));
                }
            }

            if (finished == null) return;
            // Entries leave s_pending before FinishAttempt runs, so IsPending is already false and
            // staggers are allowed again when event subscribers run.
            foreach (var f in finished) s_pending.Remove(f.id);

            foreach (var f in finished) FinishAttempt(f.p, f.success, f.reason);
        }

        /// <summary>
        /// Restores the item's own shared data and, only if the attempt equipped the taunt item
        /// itself, re-equips the previous weapon or unequips the taunt item; both success and
        /// failure take this path.
        /// </summary>
        private static void FinishAttempt(PendingAttempt p, bool success, string reason)
        {
            p.TauntItem.m_shared = p.OriginalShared;
            if (p.NeededEquip)
            {
                if (p.OriginalEquipped != null) p.Humanoid.EquipItem(p.OriginalEquipped, false);
                else p.Humanoid.UnequipItem(p.TauntItem, false);
            }

            float elapsed = Time.time - p.StartTime;
            if (success)
            {
                // 확정 성공 시에만 OnForcedTauntTriggered를 알림 — 구독자가 ZDO에 기록.
                Plugin.Log.LogInfo("[GoblinKing:강제패턴] 클론 포효 발동 확정 성공 — " + reason
                    + " (대기 " + elapsed.ToString("F2") + "s, 스태거 억제 " + p.StaggerSuppressedCount + "회)");
                // Only this path raises OnForcedTauntTriggered; a failure raises nothing, so the
                // handler's ZDO flag stays unset and the boss is tried again on later ticks.
                SafeEvent.Invoke(OnForcedTauntTriggered, p.Humanoid, "OnForcedTauntTriggered");
            }
            else
            {
                Plugin.Log.LogWarning("[GoblinKing:강제패턴] 클론 포효 발동 실패 — " + reason
                    + " — 안전 윈도우 재대기 후 재시도함(ZDO 미기록, 패턴 자체는 포기하지 않음).");
            }
        }

        /// <summary>
        /// Raised with the humanoid whose marked taunt fired; YagluthForcedPatternHandler
        /// subscribes in its Init.
        /// </summary>
        public static event Action<Character> OnForcedTauntTriggered;

        // ─────────── 유틸 ───────────

        private static ItemDrop.ItemData FindTauntItem(Humanoid humanoid)
        {
            // Returns the first item, in inventory order, whose primary or secondary attack uses
            // the taunt animation; returns null when there is no inventory or no such item.
            Inventory inv = humanoid.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                if (s_attackField?.GetValue(item.m_shared) is Attack attack && s_animField?.GetValue(attack) as string == "taunt") return item;
                if (s_secAttackField?.GetValue(item.m_shared) is Attack sec && s_animField?.GetValue(sec) as string == "taunt") return item;
            }
            return null;
        }

        /// <summary>
        /// Instantiates the drop prefab and writes the marker into the shared data found on the
        /// instance; a successful instance is kept and never destroyed, and its shared data is what
        /// gets swapped in.
        /// </summary>
        private static ItemDrop.ItemData.SharedData CloneTauntShared(GameObject weaponPrefab)
        {
            if (weaponPrefab == null)
            {
                Plugin.Log.LogWarning("[GoblinKing:강제패턴] taunt 아이템의 드롭 프리팹이 없어 클론 불가.");
                return null;
            }

            // 프리팹을 잠시 비활성화한 채 인스턴스화하고, 프리팹의 활성 상태는 곧바로 원래대로 되돌린다.
            bool origActive = weaponPrefab.activeSelf;
            // Instantiating while the prefab is inactive makes the instance start inactive, so its
            // components do not wake; the prefab's own active state is put back straight after.
            weaponPrefab.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(weaponPrefab);
            weaponPrefab.SetActive(origActive);

            clone.name = weaponPrefab.name + "_ForcedTauntClone";
            // Kept across scene loads so the cached shared data's owner is not destroyed while
            // s_forcedTauntShared still points at it.
            UnityEngine.Object.DontDestroyOnLoad(clone);
            clone.SetActive(false);

            ItemDrop.ItemData.SharedData shared = clone.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null)
            {
                Plugin.Log.LogWarning("[GoblinKing:강제패턴] '" + weaponPrefab.name + "' SharedData 클론 실패.");
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // 마커 설정 — 클론의 m_attack/m_secondaryAttack 모두(발동 식별용).
            if (s_attackField?.GetValue(shared) is Attack attack) s_raiseSkillField?.SetValue(attack, MarkerValue);
            // Both attacks are marked because FindTauntItem accepts an item whose taunt is either
            // the primary or the secondary attack.
            if (s_secAttackField?.GetValue(shared) is Attack sec) s_raiseSkillField?.SetValue(sec, MarkerValue);

            Plugin.Log.LogInfo("[GoblinKing:강제패턴] '" + weaponPrefab.name + "' 독립 클론 완료 — 클론 포효 준비됨 "
                + "(마커값=" + MarkerValue + ", AI가 평소 임의로 장착하지 않는 별도 인스턴스, ObjectDB/ZNetScene 미등록)");
            return shared;
        }

        /// <summary>
        /// Linear scan that skips null and dead players; on equal distance the first one found is
        /// kept, and null means no living player.
        /// </summary>
        private static Player FindClosestPlayer(Vector3 origin)
        {
            Player best = null;
            float bestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }
    }
}
