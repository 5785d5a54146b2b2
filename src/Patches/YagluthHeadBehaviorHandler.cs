/*
 * Runs a boss's multi-head phase, one Tick call at a time, and hooks game methods to enforce its
 * rules. Each Tick first runs a set of maintenance passes over all characters: softlock recovery,
 * debris removal, stun sync, time-limit expiry, visual tints and on-screen messages. It then
 * drives every head owned by this client to follow, face and shoot at the nearest player, using
 * projectiles taken from the head's weapon through reflection. The Harmony patches cancel boss
 * damage while the phase is Active, judge each head's death as correct or wrong, keep head fire
 * damage from being blocked, and destroy leftover heads when the boss dies. Shared phase and head
 * data is read and written through YagluthHeadState, while per-object timers live in static
 * dictionaries keyed by Unity instance id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthHeadBehaviorHandler
    {
        /// <summary>
        /// Stamped into m_statusEffectHash of every head projectile so the BlockAttack patch can
        /// tell head beams apart from all other hits.
        /// </summary>
        internal static readonly int FireMarkerHash = "BossAdd_YagluthHeadBeamFireMarker".GetStableHashCode();

        /// <summary>
        /// Resolved once when the type is first used; each lookup yields null if the field name is
        /// not found, and the static constructor reports that case.
        /// </summary>
        private static readonly FieldInfo s_attackField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attack");
        private static readonly FieldInfo s_projectilePrefabField = AccessTools.Field(typeof(Attack), "m_attackProjectile");
        private static readonly FieldInfo s_velField = AccessTools.Field(typeof(Attack), "m_projectileVel");
        /// <summary>
        /// These one-shot flags make a missing weapon or projectile prefab log a single warning per
        /// session rather than one on every attack interval.
        /// </summary>
        private static bool s_weaponWarnLogged;
        private static bool s_projectileWarnLogged;
        /// <summary>
        /// Per-head earliest time of the next burst, keyed by the head's GameObject instance id.
        /// </summary>
        private static readonly Dictionary<int, float> s_nextAttackTime = new Dictionary<int, float>();
        /// <summary>
        /// Players farther than this from a head are never chosen, so a head with no player within
        /// 100 units neither moves nor shoots.
        /// </summary>
        private const float MaxTargetSearchRange = 100f;

        private const float ZeroHeadsGraceSeconds = 5f;
        /// <summary>
        /// Per-boss time when zero living heads was first seen while the phase was Active; the
        /// entry is removed as soon as heads are seen again or recovery fires.
        /// </summary>
        private static readonly Dictionary<int, float> s_zeroHeadsSince = new Dictionary<int, float>();

        /// <summary>
        /// Last message sequence seen for each boss instance. A centre message is shown only when
        /// the boss's counter differs from the stored value, so a counter bumped on the owner shows
        /// the message once on every client that sees the change.
        /// </summary>
        private static readonly Dictionary<int, int> s_lastWrongMsgSeq = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_lastCorrectMsgSeq = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_lastTimeoutMsgSeq = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_lastCorrectNoStunMsgSeq = new Dictionary<int, int>();

        /// <summary>
        /// Grey tint used on a stunned boss whose phase is not Active.
        /// </summary>
        private static readonly Color StunHintColor = new Color(0.5f, 0.5f, 0.5f);

        static YagluthHeadBehaviorHandler()
        {
            // Only logs the failure; TryFireBeamDirect still runs with null fields and simply
            // skips firing.
            if (s_attackField == null || s_projectilePrefabField == null || s_velField == null)
            {
                Plugin.Log.LogError("[GoblinKing:머리패턴] Attack 필드 리플렉션 실패 — 머리가 빔을 쏘지 못합니다.");
            }
        }

        /// <summary>
        /// Runs on every client with no ownership filter, because the message must appear on each
        /// player's own HUD.
        /// </summary>
        private static void CheckMessageBroadcasts()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if (Utils.GetPrefabName(character.gameObject) != "GoblinKing")
                {
                    continue;
                }
                int instanceId = character.gameObject.GetInstanceID();

                int seq;
                int curWrong = YagluthHeadState.GetWrongMsgSeq(character);
                // The first time a boss is seen, the current value is only recorded, so a client
                // that loads a boss mid-fight does not replay a message bumped before it arrived.
                if (!s_lastWrongMsgSeq.TryGetValue(instanceId, out seq))
                {
                    s_lastWrongMsgSeq[instanceId] = curWrong;
                }
                else if (curWrong != seq)
                {
                    s_lastWrongMsgSeq[instanceId] = curWrong;
                    string wrongMessage = YagluthConfig.HeadWrongMessage.Value;
                    if (!string.IsNullOrEmpty(wrongMessage))
                    {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, wrongMessage);
                    }
                }

                int curCorrect = YagluthHeadState.GetCorrectMsgSeq(character);
                if (!s_lastCorrectMsgSeq.TryGetValue(instanceId, out seq))
                {
                    s_lastCorrectMsgSeq[instanceId] = curCorrect;
                }
                else if (curCorrect != seq)
                {
                    s_lastCorrectMsgSeq[instanceId] = curCorrect;
                    string correctMessage = YagluthConfig.HeadCorrectMessage.Value;
                    if (!string.IsNullOrEmpty(correctMessage))
                    {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, correctMessage);
                    }
                }

                int curTimeout = YagluthHeadState.GetTimeoutMsgSeq(character);
                if (!s_lastTimeoutMsgSeq.TryGetValue(instanceId, out seq))
                {
                    s_lastTimeoutMsgSeq[instanceId] = curTimeout;
                }
                else if (curTimeout != seq)
                {
                    s_lastTimeoutMsgSeq[instanceId] = curTimeout;
                    string timeoutMessage = YagluthConfig.HeadTimeoutMessage.Value;
                    if (!string.IsNullOrEmpty(timeoutMessage))
                    {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, timeoutMessage);
                    }
                }

                // Same compare-and-show logic as above for the correct-without-stun counter; an
                // empty configured message updates the stored value but shows nothing.
                int curCorrectNoStun = YagluthHeadState.GetCorrectNoStunMsgSeq(character);
                if (!s_lastCorrectNoStunMsgSeq.TryGetValue(instanceId, out seq))
                {
                    s_lastCorrectNoStunMsgSeq[instanceId] = curCorrectNoStun;
                }
                else if (curCorrectNoStun != seq)
                {
                    s_lastCorrectNoStunMsgSeq[instanceId] = curCorrectNoStun;
                    string correctNoStunMessage = YagluthConfig.HeadCorrectNoStunMessage.Value;
                    if (!string.IsNullOrEmpty(correctNoStunMessage))
                    {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, correctNoStunMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Maintenance passes run before the head loop, so heads removed as debris or orphans are
        /// dealt with before any head is moved this frame. Separation runs last, after every head
        /// has taken its follow step.
        /// </summary>
        public static void Tick()
        {
            CheckSoftlockRecovery();
            CheckHeadDebris();
            SyncStunState();
            SyncTimeLimit();
            YagluthEnervateVfxHandler.SyncTick();
            SyncVisualHints();
            CheckMessageBroadcasts();

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if (!YagluthHeadState.IsHead(character))
                {
                    continue;
                }

                // Runs on all clients, owners or not, for every living head.
                YagluthHeadDecorator.EnsureDecorated(character);

                Character boss = YagluthHeadState.ResolveBoss(character);
                // 타이머 표시는 HUD 등 일반 Text 컴포넌트 갱신이라 소유권과 무관하게 모든 클라이언트에서 매 프레임 갱신 — 호출 위치가 아래 `if (character.IsOwner())` 블록 바깥이라 비소유 클라이언트에서도 정상 동작
                YagluthHeadTimeLimitHandler.UpdateTimerDisplay(character, boss);
                // Everything below runs only on the owning client, so each head is moved, fires
                // and is cleaned up by exactly one peer.
                if (!character.IsOwner())
                {
                    continue;
                }

                // A head whose boss cannot be resolved is destroyed over the network with a lava
                // burst at its centre, so no head can keep fighting without a boss.
                if (boss == null)
                {
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 소속 보스를 찾을 수 없는 고아 머리 감지 — 자가 정리(제거).");
                    YagluthHeadWrongEffectHandler.PlayLavaExplosionVfx(character.GetCenterPoint());
                    character.GetComponent<ZNetView>()?.Destroy();
                    continue;
                }

                // With no living player in range, the head keeps its place and facing and does not
                // fire.
                Player target = FindClosestPlayer(character.transform.position);
                if (target == null)
                {
                    continue;
                }

                MoveTowardFollowPosition(character, boss, target);
                UpdateHeadAim(character, target);
                TryFireBeamDirect(character, target);
            }

            // Pushes apart heads that ended up too close after this frame's follow steps.
            ApplySeparationForAllBosses();
        }

        // phase가 Active인데 소속 살아있는 머리가 0마리인 상태가 ZeroHeadsGraceSeconds 이상 지속되면
        // 본체가 영구 무적/색 고착되는 하드 락이 되므로 강제로 Resolved로 해소한다.
        private static void CheckSoftlockRecovery()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if (Utils.GetPrefabName(character.gameObject) != "GoblinKing")
                {
                    continue;
                }
                if (!character.IsOwner())
                {
                    continue;
                }

                if (YagluthHeadState.GetPhase(character) != YagluthHeadPatternPhase.Active)
                {
                    continue;
                }

                int instanceId = character.gameObject.GetInstanceID();
                // Any living head clears the grace timer, so only an unbroken 5 s run of zero
                // heads triggers recovery.
                if (YagluthHeadState.GetLivingHeads(character).Count > 0)
                {
                    s_zeroHeadsSince.Remove(instanceId);
                    continue;
                }

                float started;
                // The first tick that sees zero heads only starts the clock. For example, if the
                // clock starts at t=10, the phase is forced to Resolved on the first later tick
                // where Time.time is at least 15.
                if (!s_zeroHeadsSince.TryGetValue(instanceId, out started))
                {
                    s_zeroHeadsSince[instanceId] = Time.time;
                    continue;
                }

                if (Time.time - started < ZeroHeadsGraceSeconds)
                {
                    continue;
                }

                s_zeroHeadsSince.Remove(instanceId);
                YagluthHeadState.SetPhase(character, YagluthHeadPatternPhase.Resolved);
                // Pushes the boss's changed state to peers right away rather than waiting for
                // normal sync.
                ZDOMan.instance?.ForceSendZDO(character.GetZDOID());
                YagluthHeadColorHint.Restore(character.gameObject);
                Plugin.Log.LogWarning("[GoblinKing:머리패턴] 소프트락 자가치유 — phase=Active인데 소속 살아있는 머리가 "
                    + string.Format("{0:F0}", ZeroHeadsGraceSeconds) + "초 이상 0마리(과거 세션의 정답 미인식 등으로 남은 상태로 추정) — "
                    + "phase 강제 Resolved 전환, 본체 무적 해제/색 복원.");
            }
        }

        /// <summary>
        /// Runs stun sync and stun VFX for every living boss on every client; any ownership checks
        /// are left to YagluthHeadStunHandler.
        /// </summary>
        private static void SyncStunState()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if (Utils.GetPrefabName(character.gameObject) != "GoblinKing")
                {
                    continue;
                }
                YagluthHeadStunHandler.SyncTick(character);
                YagluthHeadStunHandler.SyncStunVfx(character);
            }
        }

        /// <summary>
        /// Only the boss owner checks expiry, so a time-limit expiry is processed by one peer.
        /// </summary>
        private static void SyncTimeLimit()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if (Utils.GetPrefabName(character.gameObject) != "GoblinKing")
                {
                    continue;
                }
                if (!character.IsOwner())
                {
                    continue;
                }
                YagluthHeadTimeLimitHandler.CheckExpiry(character);
            }
        }

        /// <summary>
        /// Groups this client's owned living heads by their boss's ZDOID, then treats a group as
        /// debris if it has more than 4 heads or two heads share a colour index. For example, five
        /// heads, or heads with indices 0,1,1,3, trigger a wipe. Negative indices are ignored for
        /// the duplicate test. A debris group loses all of its heads, and its boss goes back to
        /// Inactive rather than Resolved.
        /// </summary>
        private static void CheckHeadDebris()
        {
            var headsByBoss = new Dictionary<ZDOID, List<Character>>();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if (!YagluthHeadState.IsHead(character))
                {
                    continue;
                }
                if (!character.IsOwner())
                {
                    continue;
                }
                Character boss = YagluthHeadState.ResolveBoss(character);
                if (boss == null)
                {
                    continue;
                }
                ZDOID bossId = boss.GetZDOID();
                List<Character> group;
                if (!headsByBoss.TryGetValue(bossId, out group))
                {
                    // Creates the list on the first head seen for a boss and stores it in the same
                    // statement.
                    headsByBoss[bossId] = group = new List<Character>();
                }
                group.Add(character);
            }

            foreach (KeyValuePair<ZDOID, List<Character>> entry in headsByBoss)
            {
                List<Character> group = entry.Value;
                bool tooMany = group.Count > YagluthHeadPatternHandler.HeadCount;
                bool duplicateColor = false;
                var seenColors = new HashSet<int>();
                foreach (Character head in group)
                {
                    int c = YagluthHeadState.GetHeadColorIndex(head);
                    if (c < 0)
                    {
                        continue;
                    }
                    if (!seenColors.Add(c))
                    {
                        duplicateColor = true;
                        break;
                    }
                }

                if (!tooMany && !duplicateColor)
                {
                    continue;
                }

                // The boss is looked up again from a head because the dictionary key holds only
                // its ZDOID.
                Character snapshotBoss = YagluthHeadState.ResolveBoss(group[0]);
                Plugin.Log.LogWarning("[GoblinKing:머리패턴] 잔해 감지 — 소속 머리 " + group.Count + "개(4개 초과=" + tooMany
                    + ", 색 인덱스 중복=" + duplicateColor + ") "
                    + "— 정상적으로 발생할 수 없는 상태라 해당 보스의 머리를 전부 제거하고 패턴 상태를 비활성으로 되돌림.");
                foreach (Character head in group)
                {
                    head.GetComponent<ZNetView>()?.Destroy();
                }
                if (snapshotBoss != null)
                {
                    YagluthHeadState.SetPhase(snapshotBoss, YagluthHeadPatternPhase.Inactive);
                    ZDOMan.instance?.ForceSendZDO(snapshotBoss.GetZDOID());
                    YagluthHeadColorHint.Restore(snapshotBoss.gameObject);
                }
            }
        }

        private static void SyncVisualHints()
        {
            // The palette is fetched lazily, at most once per pass, and only when a tint is
            // actually applied.
            Color[] colors = null;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                {
                    continue;
                }
                // Heads are tinted with their own colour. A boss is tinted with the correct colour
                // while Active, grey while stunned, and restored otherwise. Dead bosses are not
                // skipped here, so a dead boss still goes through these branches.
                if (YagluthHeadState.IsHead(character))
                {
                    if (character.IsDead())
                    {
                        continue;
                    }
                    int colorIndex = YagluthHeadState.GetHeadColorIndex(character);
                    // Only indices 0 to 3 are used to index the palette; any other value leaves
                    // the head's tint unchanged.
                    if (colorIndex < 0 || colorIndex > 3)
                    {
                        continue;
                    }
                    if (colors == null)
                    {
                        colors = YagluthHeadColors.Get();
                    }
                    YagluthHeadColorHint.Apply(character.gameObject, colors[colorIndex]);
                }
                else if (Utils.GetPrefabName(character.gameObject) == "GoblinKing")
                {
                    YagluthHeadPatternPhase phase = YagluthHeadState.GetPhase(character);
                    if (phase == YagluthHeadPatternPhase.Active)
                    {
                        int colorIndex = YagluthHeadState.GetCorrectColor(character);
                        if (colorIndex >= 0 && colorIndex <= 3)
                        {
                            if (colors == null)
                            {
                                colors = YagluthHeadColors.Get();
                            }
                            YagluthHeadColorHint.Apply(character.gameObject, colors[colorIndex]);
                        }
                    }
                    else if (YagluthHeadStunHandler.IsStunned(character))
                    {
                        YagluthHeadColorHint.Apply(character.gameObject, StunHintColor);
                    }
                    else
                    {
                        YagluthHeadColorHint.Restore(character.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// The head advances only while the target is more than 20 units away, which is the same
        /// distance as the firing range. It therefore closes in and then holds position to shoot.
        /// Steps are horizontal at 4.5 units per second, about 0.075 units per frame at 60 fps, and
        /// the height is then set to 2 units above the solid ground under the new spot.
        /// </summary>
        private static void MoveTowardFollowPosition(Character head, Character boss, Player target)
        {
            float distToTarget = Vector3.Distance(head.transform.position, target.transform.position);
            Vector3 desired = head.transform.position;

            if (distToTarget > YagluthHeadFixedValues.EngageRange)
            {
                Vector3 toward = target.transform.position - head.transform.position;
                toward.y = 0f;
                // Skips normalising an almost-zero horizontal offset, such as when the target is
                // directly above or below.
                if (toward.sqrMagnitude > 0.01f)
                {
                    toward.Normalize();
                    float step = YagluthHeadFixedValues.ApproachSpeed * Time.deltaTime;
                    Vector3 next = toward * step;
                    desired = new Vector3(desired.x + next.x, desired.y, desired.z + next.z);
                }
            }

            float groundY = desired.y;
            float solidY;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(desired, out solidY))
            {
                groundY = solidY;
            }
            Vector3 finalPos = new Vector3(desired.x, groundY + YagluthHeadFixedValues.HoverHeight, desired.z);
            MoveHeadRigidbody(head, finalPos, out _, out _);
        }

        /// <summary>
        /// Forces the body kinematic so that physics does not fight the scripted position.
        /// Kinematic head bodies are also the ones whose velocity setters the suppress patches
        /// block. A head with no Rigidbody is moved by setting its transform directly.
        /// </summary>
        private static void MoveHeadRigidbody(Character head, Vector3 pos, out bool movePositionCalled, out Rigidbody rb)
        {
            rb = head.GetComponent<Rigidbody>();
            movePositionCalled = false;

            if (rb != null)
            {
                rb.isKinematic = true;
                rb.MovePosition(pos);
                movePositionCalled = true;
            }
            else
            {
                head.transform.position = pos;
            }
        }

        /// <summary>
        /// Runs once per owned boss, deduplicated by ZDOID, and compares every pair of that boss's
        /// living heads.
        /// </summary>
        private static void ApplySeparationForAllBosses()
        {
            float gap = YagluthHeadFixedValues.MinSeparation;
            if (gap <= 0f)
            {
                return;
            }

            var bossIds = new HashSet<ZDOID>();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if (Utils.GetPrefabName(character.gameObject) != "GoblinKing")
                {
                    continue;
                }
                if (!character.IsOwner())
                {
                    continue;
                }
                if (!bossIds.Add(character.GetZDOID()))
                {
                    continue;
                }

                List<Character> heads = YagluthHeadState.GetLivingHeads(character);
                for (int i = 0; i < heads.Count; i++)
                {
                    for (int j = i + 1; j < heads.Count; j++)
                    {
                        Character a = heads[i];
                        Character b = heads[j];
                        Vector3 delta = b.transform.position - a.transform.position;
                        float d = delta.magnitude;
                        // Pairs already at least 4 apart need nothing. Pairs closer than 0.01 are
                        // skipped because they have no usable direction to push along.
                        if (d >= gap || d < 0.01f)
                        {
                            continue;
                        }
                        // Each head moves half of the shortfall in opposite directions. For
                        // example, d=3 gives a push of 0.5 each, which leaves the pair 4 apart.
                        Vector3 push = delta.normalized * ((gap - d) * 0.5f);
                        MoveHeadRigidbody(a, a.transform.position - push, out _, out _);
                        MoveHeadRigidbody(b, b.transform.position + push, out _, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the head around the vertical axis only, since the height difference is dropped
        /// before building the rotation.
        /// </summary>
        private static void UpdateHeadAim(Character head, Player target)
        {
            Vector3 toTarget = target.GetCenterPoint() - head.transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.01f)
            {
                return;
            }
            head.transform.rotation = Quaternion.LookRotation(toTarget.normalized);
        }

        /// <summary>
        /// Fires only from a Humanoid head within 20 units of its target, once per configured
        /// interval. The projectile prefab and speed come from the weapon's Attack through the
        /// reflected fields. The burst itself runs as a coroutine hosted on the plugin instance, so
        /// firing continues across later frames.
        /// </summary>
        private static void TryFireBeamDirect(Character head, Player target)
        {
            Humanoid humanoid = head as Humanoid;
            if (humanoid == null)
            {
                return;
            }

            if (Vector3.Distance(head.transform.position, target.transform.position) > YagluthHeadFixedValues.BeamMaxRange)
            {
                return;
            }

            int instanceId = head.gameObject.GetInstanceID();
            float now = Time.time;
            float nextTime;
            if (s_nextAttackTime.TryGetValue(instanceId, out nextTime) && now < nextTime)
            {
                return;
            }
            // The cooldown is stamped before the weapon and projectile checks, so a head that
            // cannot fire retries only once per interval.
            s_nextAttackTime[instanceId] = now + YagluthConfig.HeadBeamAttackInterval.Value;

            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon?.m_shared == null)
            {
                if (!s_weaponWarnLogged)
                {
                    s_weaponWarnLogged = true;
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 머리에 장착된 무기가 없어 발사 생략.");
                }
                return;
            }

            var attack = s_attackField?.GetValue(weapon.m_shared) as Attack;
            var projectilePrefab = attack != null ? s_projectilePrefabField?.GetValue(attack) as GameObject : null;
            if (attack == null || projectilePrefab == null)
            {
                if (!s_projectileWarnLogged)
                {
                    s_projectileWarnLogged = true;
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] 발사체 프리팹(m_attackProjectile)을 찾지 못해 발사 생략.");
                }
                return;
            }

            // Falls back to 20 units per second when the velocity field is missing or its value is
            // not a float.
            float projectileSpeed = s_velField?.GetValue(attack) is float v ? v : 20f;
            // The configured count is clamped to at least one projectile per burst.
            int burstCount = Mathf.Max(1, YagluthConfig.HeadBeamProjectileCount.Value);
            Plugin.Instance.StartCoroutine(FireBurstCoroutine(head, target, weapon, projectilePrefab, projectileSpeed, burstCount));
        }

        /// <summary>
        /// Rechecks before every shot that head and target still exist and are alive, and aims each
        /// shot at the target's current centre. The wait happens only between shots. For example,
        /// count 3 with a 0.2 s interval fires at 0, 0.2 and 0.4 s after the start.
        /// </summary>
        private static IEnumerator FireBurstCoroutine(Character head, Player target, ItemDrop.ItemData weapon,
            GameObject projectilePrefab, float speed, int count)
        {
            float interval = YagluthConfig.HeadBeamBurstInterval.Value;
            for (int i = 0; i < count; i++)
            {
                if (head == null || head.IsDead() || target == null || target.IsDead())
                {
                    yield break;
                }

                Vector3 origin = head.GetCenterPoint();
                Vector3 toTarget = target.GetCenterPoint() - origin;
                // Falls back to the head's forward direction when the target's centre is almost
                // exactly at the origin.
                Vector3 aimDir = toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : head.transform.forward;

                FireSingleProjectile(head, weapon, projectilePrefab, origin, aimDir, speed);

                if (i < count - 1)
                {
                    yield return new WaitForSeconds(interval);
                }
            }
        }

        /// <summary>
        /// Builds the hit directly instead of running the weapon's attack. Each damage type is its
        /// configured base times the head multiplier; for example, a fire base of 40 with a
        /// multiplier of 0.5 gives 20 fire damage.
        /// </summary>
        private static void FireSingleProjectile(Character head, ItemDrop.ItemData weapon, GameObject projectilePrefab,
            Vector3 spawnPos, Vector3 aimDir, float speed)
        {
            HitData hit = new HitData();
            hit.m_damage.m_fire = YagluthConfig.BeamDamageFire.Value * YagluthConfig.HeadBeamDamageMultiplier.Value;
            hit.m_damage.m_blunt = YagluthConfig.BeamDamageBlunt.Value * YagluthConfig.HeadBeamDamageMultiplier.Value;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_staggerMultiplier = YagluthHeadFixedValues.BeamStaggerMult;
            hit.m_pushForce = YagluthHeadFixedValues.BeamPushForce;
            // Reuses the status-effect hash as a tag for the block bypass.
            hit.m_statusEffectHash = FireMarkerHash;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(head);

            GameObject proj = UnityEngine.Object.Instantiate(projectilePrefab, spawnPos, Quaternion.LookRotation(aimDir));
            IProjectile projComp = proj.GetComponent<IProjectile>();
            projComp?.Setup(head, aimDir * speed, 0f, hit, weapon, null);
        }

        /// <summary>
        /// Returns the nearest living player within 100 units, or null. Because only strictly
        /// farther players are skipped, a player at exactly 100 is accepted and a later player at
        /// equal distance replaces an earlier one.
        /// </summary>
        private static Player FindClosestPlayer(Vector3 origin)
        {
            Player best = null;
            float bestDist = MaxTargetSearchRange;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead())
                {
                    continue;
                }
                float d = Vector3.Distance(p.transform.position, origin);
                if (d > bestDist)
                {
                    continue;
                }
                bestDist = d;
                best = p;
            }
            return best;
        }
    }

    /// <summary>
    /// Saves the fire damage of tagged head hits before blocking runs and writes it back
    /// afterwards, so a block can reduce every part of the hit except the fire part.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class YagluthHeadBeamFireBlockBypassPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, out float __state)
        {
            // -1 marks an untagged hit; the postfix leaves such hits untouched.
            __state = -1f;
            if (hit == null || hit.m_statusEffectHash != YagluthHeadBehaviorHandler.FireMarkerHash)
            {
                return;
            }
            __state = hit.m_damage.m_fire;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, float __state)
        {
            if (__state < 0f)
            {
                return;
            }
            hit.m_damage.m_fire = __state;
        }
    }

    /// <summary>
    /// Skips the velocity setter only for kinematic bodies that belong to a head. Every other
    /// Rigidbody, and a head whose body is not kinematic, is left alone.
    /// </summary>
    [HarmonyPatch(typeof(Rigidbody), nameof(Rigidbody.velocity), MethodType.Setter)]
    internal static class YagluthHeadVelocitySuppressPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Rigidbody __instance)
        {
            if (!__instance.isKinematic)
            {
                return true;
            }

            Character character = __instance.GetComponent<Character>();
            if (character == null)
            {
                return true;
            }
            return !YagluthHeadState.IsHead(character);
        }
    }

    /// <summary>
    /// Applies the same filter as the velocity patch, to the angular velocity setter.
    /// </summary>
    [HarmonyPatch(typeof(Rigidbody), nameof(Rigidbody.angularVelocity), MethodType.Setter)]
    internal static class YagluthHeadAngularVelocitySuppressPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Rigidbody __instance)
        {
            if (!__instance.isKinematic)
            {
                return true;
            }

            Character character = __instance.GetComponent<Character>();
            if (character == null)
            {
                return true;
            }
            return !YagluthHeadState.IsHead(character);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class YagluthHeadBossInvulnPatch
    {
        /// <summary>
        /// Both timers start at -99 so the first cancelled hit always logs and always shows the
        /// message.
        /// </summary>
        private static float s_lastMsgTime = -99f;
        private static float s_lastLogTime = -99f;

        /// <summary>
        /// Skips Character.Damage entirely while the boss's phase is Active and the pattern is
        /// enabled, so the boss takes nothing until the phase leaves Active. The log and the HUD
        /// message are each throttled to at most once every 3 s.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            if (!YagluthConfig.HeadPatternEnabled.Value)
            {
                return true;
            }
            if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing")
            {
                return true;
            }
            if (YagluthHeadState.GetPhase(__instance) != YagluthHeadPatternPhase.Active)
            {
                return true;
            }

            if (Time.time - s_lastLogTime > 3f)
            {
                s_lastLogTime = Time.time;
                Plugin.Log.LogInfo("[GoblinKing:머리패턴] 본체 무적 — 피격 취소됨(정답 머리 처치 전).");
            }

            if (Time.time - s_lastMsgTime > 3f)
            {
                s_lastMsgTime = Time.time;
                string msg = YagluthConfig.HeadInvulnMessage.Value;
                if (!string.IsNullOrEmpty(msg))
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class YagluthHeadDeathJudgmentPatch
    {
        /// <summary>
        /// Judges a head at the moment its health reaches zero. IsHeadResolved makes a head count
        /// only once even if further damage lands after death. A wrong head flags the boss and
        /// hands the penalty to YagluthHeadPatternHandler. A correct head ends the phase, syncs the
        /// boss and restores its tint, and any other heads stay alive.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!YagluthHeadState.IsHead(__instance))
            {
                return;
            }
            if (__instance.GetHealth() > 0f)
            {
                return;
            }
            if (YagluthHeadState.IsHeadResolved(__instance))
            {
                return;
            }
            Character boss = YagluthHeadState.ResolveBoss(__instance);
            if (boss == null)
            {
                return;
            }
            if (YagluthHeadState.GetPhase(boss) != YagluthHeadPatternPhase.Active)
            {
                return;
            }

            int colorIdx = YagluthHeadState.GetHeadColorIndex(__instance);
            if (!YagluthHeadState.IsHeadCorrect(__instance))
            {
                YagluthHeadState.MarkHeadResolved(__instance);
                YagluthHeadState.SetWrongOccurred(boss, true);
                Plugin.Log.LogInfo("[GoblinKing:머리패턴] 오답 처치 — 색 인덱스=" + colorIdx + ", 머리 소멸, "
                    + "남은 머리(자신 포함, 아직 사망 처리 전 스냅샷)=" + YagluthHeadState.GetLivingHeads(boss).Count);
                YagluthHeadPatternHandler.RaiseWrongResolved(boss, __instance, colorIdx);
                return;
            }

            YagluthHeadState.MarkHeadResolved(__instance);
            YagluthHeadState.SetPhase(boss, YagluthHeadPatternPhase.Resolved);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            YagluthHeadColorHint.Restore(boss.gameObject);
            bool wrongOccurred = YagluthHeadState.GetWrongOccurred(boss);
            Plugin.Log.LogInfo("[GoblinKing:머리패턴] 정답 처치 확정 — 정답 색 인덱스=" + colorIdx + ", 오답이력=" + wrongOccurred + ", "
                + "무력화=" + (wrongOccurred ? "생략" : "적용") + ", 본체 무적 해제/색 복원, 남은 머리는 그대로 유지(일반 몬스터로 계속 활동)");
            YagluthHeadPatternHandler.RaiseCorrectResolved(boss);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class YagluthHeadCorrectAnswerDeathPatch
    {
        /// <summary>
        /// Catches correct-head deaths that did not pass through the ApplyDamage judgment. The
        /// Active check makes this a no-op once that path has already set Resolved, so the correct
        /// outcome is raised once.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!YagluthHeadState.IsHead(__instance))
            {
                return;
            }
            if (!YagluthHeadState.IsHeadCorrect(__instance))
            {
                return;
            }
            Character boss = YagluthHeadState.ResolveBoss(__instance);
            if (boss == null)
            {
                return;
            }
            if (YagluthHeadState.GetPhase(boss) != YagluthHeadPatternPhase.Active)
            {
                return;
            }

            YagluthHeadState.MarkHeadResolved(__instance);
            YagluthHeadState.SetPhase(boss, YagluthHeadPatternPhase.Resolved);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            YagluthHeadColorHint.Restore(boss.gameObject);
            Plugin.Log.LogInfo("[GoblinKing:머리패턴] (OnDeath 안전망 경로) 정답 처치 확정 — 오답이력=" + YagluthHeadState.GetWrongOccurred(boss));
            YagluthHeadPatternHandler.RaiseCorrectResolved(boss);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class YagluthHeadBossDeathCleanupPatch
    {
        /// <summary>
        /// Destroys all of the boss's living heads on its death unless the phase is Inactive, which
        /// includes heads left roaming after a correct answer. It also restores the boss tint and
        /// clears its tint cache.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing")
            {
                return;
            }
            if (YagluthHeadState.GetPhase(__instance) == YagluthHeadPatternPhase.Inactive)
            {
                return;
            }

            foreach (Character head in YagluthHeadState.GetLivingHeads(__instance))
            {
                head.GetComponent<ZNetView>()?.Destroy();
            }
            YagluthHeadColorHint.Restore(__instance.gameObject);
            YagluthHeadColorHint.ForgetCache(__instance.gameObject);
            Plugin.Log.LogInfo("[GoblinKing:머리패턴] 보스 사망 — 남은 머리 정리 완료");
        }
    }

    internal static class YagluthHeadWrongEffectHandler
    {
        public static void PlayBossHealVfx(Character boss)
        {
            PlayLavaExplosionVfx(boss.GetCenterPoint());
        }

        public static void PlayLavaExplosionVfx(Vector3 position)
        {
            // Shared by the boss-heal effect and orphan-head cleanup.
            BossVFXManager.PlayGlobalScaled("fx_blobLava_explosion", position, 3f, YagluthConfig.HeadHealVFXScale.Value);
        }

        /// <summary>
        /// Acts only on the boss owner. Bumping the wrong-message counter is what makes
        /// CheckMessageBroadcasts show the message on every client. Every living player within 100
        /// units of the dying head, or of the boss when no head is given, receives the enervate
        /// effect. The boss then heals a configured percentage of its maximum health; for example,
        /// 5 percent of 8000 max gives 400. A percentage of zero or below skips the heal and its
        /// VFX.
        /// </summary>
        public static void Apply(Character boss, Character head, int colorIndex)
        {
            if (boss == null || !boss.IsOwner())
            {
                return;
            }

            YagluthHeadState.BumpWrongMsgSeq(boss);

            Vector3 center = head != null ? head.transform.position : boss.transform.position;
            float radius = YagluthHeadFixedValues.WrongPenaltyRadius;
            int affected = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                if (Vector3.Distance(player.transform.position, center) > radius)
                {
                    continue;
                }
                ApplyEnervate(boss, player);
                affected++;
            }

            float healPercent = YagluthConfig.HeadWrongBossHealPercent.Value;
            float healAmount = boss.GetMaxHealth() * (healPercent / 100f);
            if (healAmount > 0f)
            {
                boss.Heal(healAmount, false);
                PlayBossHealVfx(boss);
            }
            // Sends the boss's healed state to peers immediately.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            Plugin.Log.LogInfo("[GoblinKing:머리패턴] 오답 효과 적용 — 색 인덱스=" + colorIndex + ", 대상 플레이어=" + affected + "명"
                + "(반경=" + radius + "m), 보스 체력 회복=" + string.Format("{0:F0}", healAmount) + "(" + string.Format("{0:F0}", healPercent) + "%)");
        }

        /// <summary>
        /// Delivers the status effect through a hit that carries no damage, cannot be blocked or
        /// dodged, and has no push or stagger. Nothing happens if the status effect instance is not
        /// available.
        /// </summary>
        private static void ApplyEnervate(Character boss, Player p)
        {
            StatusEffect wrongEnervate = YagluthHeadWrongEnervateStatusEffectSetup.Instance;
            if (wrongEnervate == null)
            {
                return;
            }

            HitData hit = new HitData();
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_point = p.transform.position + Vector3.up;
            hit.m_dir = Vector3.up;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_statusEffectHash = wrongEnervate.NameHash();
            hit.SetAttacker(boss);
            p.Damage(hit);
        }
    }
}
