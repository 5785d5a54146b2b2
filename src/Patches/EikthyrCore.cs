/*
 * Adds harder behaviour for the horned boss, plus a slowing shock effect used by the flying boss,
 * all as Harmony patches. After a melee swing by the "Eikthyr" prefab, on the client that owns it,
 * players within attack range are pushed along the flattened boss-to-player direction plus an
 * upward force. After a low-health area attack whose animation matches the stomp name, a coroutine
 * drops a configured number of strikes on random living players. Every strike coroutine handle
 * goes into one shared list, so a local death or a newly set local player stops all of them.
 * During object database setup, a copy of "Tared" becomes a slowing status effect, and a block
 * patch keeps that effect's hash on hits the player blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Eikthyr 근접 공격 직후 주변 플레이어를 띄워 날린다.
    /// Eikthyr 본인이 Owner인 클라이언트에서만 실행.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    public static class EikthyrHornLaunchPatch
    {
        /// <summary>
        /// Read by reflection on every call because m_character is not public. The value is cast to
        /// Humanoid, so a non-humanoid attacker ends the postfix at the null check.
        /// </summary>
        private static readonly FieldInfo s_mCharacter =
            AccessTools.Field(typeof(Attack), "m_character");

        private static readonly MethodInfo s_forceJumpMethod =
            typeof(Character).GetMethod(
                "ForceJump",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(Vector3), typeof(bool) }, null);

        /// <summary>
        /// If this field isn't found, the range falls back to 1.5 metres.
        /// </summary>
        private static readonly FieldInfo s_attackRangeField =
            AccessTools.Field(typeof(Attack), "m_attackRange");

        private static readonly FieldInfo s_attackAnimationField =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPostfix]
        public static void Postfix(Attack __instance)
        {
            // The cheap checks run first: feature switch, a live and locally owned attacker,
            // prefab name, animation and health. The random roll comes only after all of them
            // pass.
            if (!EikthyrSummonConfig.HornLaunchEnabled.Value) return;

            Humanoid attacker = s_mCharacter.GetValue(__instance) as Humanoid;
            // Only the owning client continues, so each swing is handled once and not by every
            // client that runs this postfix.
            if (attacker == null || !attacker.IsOwner() || attacker.IsDead())
                return;

            if (Utils.GetPrefabName(attacker.gameObject) != "Eikthyr")
                return;

            // 애니메이션 확인: 공격 애니메이션 이름(m_attackAnimation)
            string curAnim = (s_attackAnimationField?.GetValue(__instance) as string)?.ToLower() ?? "";
            // An empty trigger name turns the animation filter off, so any Eikthyr melee swing can
            // launch. A non-empty name is matched as a case-insensitive substring, e.g. "horn"
            // matches "Attack_Horn".
            string triggerAnim = EikthyrSummonConfig.HornLaunchAnimName.Value?.ToLower() ?? "";
            Plugin.Log.LogInfo($"[HornLaunch] anim='{curAnim}' trigger='{triggerAnim}'");
            if (!string.IsNullOrEmpty(triggerAnim) && !curAnim.Contains(triggerAnim))
                return;

            // 체력 기준 확인
            float maxHp = attacker.GetMaxHealth();
            // Stops a division by zero in the percentage below.
            if (maxHp <= 0f) return;
            float hpPercent = attacker.GetHealth() / maxHp * 100f;
            // Launches only at or below the threshold. With a threshold of 50 and 600 of 1000
            // health, 60 > 50 returns.
            if (hpPercent > EikthyrSummonConfig.HornLaunchHealthThreshold.Value) return;

            // 발동 확률
            if (UnityEngine.Random.value * 100f > EikthyrSummonConfig.HornLaunchProcChance.Value)
                return;

            // The boxed field value is unboxed to float. When the field is missing, the null is
            // replaced by 1.5.
            float attackRange = (float)(s_attackRangeField?.GetValue(__instance) ?? 1.5f);
            float horizontal  = EikthyrSummonConfig.HornLaunchHorizontalForce.Value;
            float vertical    = EikthyrSummonConfig.HornLaunchVerticalForce.Value;
            Vector3 attackerPos = attacker.transform.position;
            int launched = 0;

            bool affectsBlocking = EikthyrSummonConfig.HornLaunchAffectsBlocking.Value;

            // Range is a straight 3D distance from the boss position, so height difference counts
            // as well.
            foreach (Player target in Player.GetAllPlayers())
            {
                if (target == null || target.IsDead()) continue;
                if (Vector3.Distance(target.transform.position, attackerPos) > attackRange)
                    continue;

                // Blocking players are spared only when the config says blocking is unaffected.
                // Dodge invincibility below always spares the player.
                if (!affectsBlocking && target.IsBlocking())
                {
                    Plugin.Log.LogInfo($"[HornLaunch] '{target.GetPlayerName()}' 블록/패링 중 — 발사 스킵");
                    continue;
                }

                if (target.IsDodgeInvincible())
                {
                    Plugin.Log.LogInfo($"[HornLaunch] '{target.GetPlayerName()}' 구르기 무적 중 — 발사 스킵");
                    continue;
                }

                // 보스 → 대상 방향 계산 후 수평/수직 분리
                Vector3 horizontalDir = target.transform.position - attackerPos;
                // Zeroing y keeps the push horizontal, so all of the lift comes from the vertical
                // force.
                horizontalDir.y = 0f;
                // A player standing at the boss centre gives a near-zero vector that can't be
                // normalised, so the boss's facing is used instead.
                if (horizontalDir.sqrMagnitude < 0.001f)
                    horizontalDir = attacker.transform.forward;

                horizontalDir.Normalize();
                // Example: horizontal 10, vertical 15, player due east of the boss gives a
                // velocity of (10, 15, 0).
                Vector3 launchVelocity = horizontalDir * horizontal + Vector3.up * vertical;

                ApplyLaunch(target, launchVelocity);
                Plugin.Log.LogInfo($"[HornLaunch] '{target.GetPlayerName()}' 발사! " +
                    $"vel=({launchVelocity.x:F1}, {launchVelocity.y:F1}, {launchVelocity.z:F1})");
                launched++;
            }

            if (launched > 0)
                Plugin.Log.LogInfo($"[HornLaunch] 총 {launched}명 발사 완료 (체력 {hpPercent:F0}%)");
        }

        private static void ApplyLaunch(Player target, Vector3 velocity)
        {
            // The velocity is handed to BossVFXManager.ForceJumpPlayer, which decides how it
            // reaches the player.
            BossVFXManager.ForceJumpPlayer(target, velocity);
        }
    }

    // =========================================================
    // Phase 2 스텀프 번개 시스템
    // =========================================================

    /// <summary>
    /// Eikthyr Phase 2 스텀프 패치
    /// 체력 기준 이하에서 스텀프(발 구름) 공격 시 번개 발동
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    public static class EikthyrPhase2StompPatch
    {
        private static readonly FieldInfo _mCharacter =
            AccessTools.Field(typeof(Attack), "m_character");

        private static readonly FieldInfo _attackAnimation =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPostfix]
        public static void Postfix(Attack __instance)
        {
            // Same owner and prefab guards as the launch patch, but here health is checked before
            // the animation.
            if (!EikthyrSummonConfig.Phase2Enabled.Value) return;

            Humanoid attacker = _mCharacter.GetValue(__instance) as Humanoid;
            if (attacker == null || !attacker.IsOwner() || attacker.IsDead())
                return;

            if (Utils.GetPrefabName(attacker.gameObject) != "Eikthyr")
                return;

            // 체력 기준 확인
            float maxHealth = attacker.GetMaxHealth();
            if (maxHealth <= 0f) return;
            float healthPercent = attacker.GetHealth() / maxHealth * 100f;
            if (healthPercent > EikthyrSummonConfig.Phase2HealthThreshold.Value)
                return;

            // 스텀프 애니메이션 확인
            string currentAnim = (_attackAnimation.GetValue(__instance) as string)?.ToLower() ?? "";
            // A null setting falls back to "stomp". An explicitly empty name turns the strikes off
            // entirely, unlike the launch patch, where empty means any animation.
            string stompAnim = EikthyrSummonConfig.StompAnimName.Value?.ToLower() ?? "stomp";
            if (string.IsNullOrEmpty(stompAnim) || !currentAnim.Contains(stompAnim))
                return;

            // 확률 판정
            float proc = EikthyrSummonConfig.LightningProcChance.Value / 100f;
            // The chance is a percentage turned into 0–1: 30 becomes 0.3, and a roll of 0.5 skips.
            if (Random.value > proc)
                return;

            Plugin.Log.LogInfo($"[Phase2] 번개 공격 발동! 체력 {healthPercent:F0}% / 애니메이션: {currentAnim}");

            // Started on the plugin's MonoBehaviour so the sequence outlives this call. The handle
            // is tracked so CancelAll can stop it later.
            EikthyrLightningSequence.Track(
                Plugin.Instance.StartCoroutine(EikthyrLightningSequence.Execute(attacker)));
        }
    }

    /// <summary>
    /// 플레이어가 사망하면 해당 클라이언트에서 진행 중인 번개 코루틴을 취소.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathCancelLightningPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the owner's own death clears strikes. Other players dying as seen on this
            // client do not.
            if (!__instance.IsOwner()) return;
            EikthyrLightningSequence.CancelAll();
        }
    }

    [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
    public static class PlayerRespawnCancelLightningPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Runs whenever a local player is set, including after respawn, so strikes queued
            // before death can't land on the new body.
            EikthyrLightningSequence.CancelAll();
        }
    }

    /// <summary>
    /// 스텀프 번개 공격 시퀀스
    /// 각 플레이어 위치에 번개를 순차적으로 낙하
    /// </summary>
    public static class EikthyrLightningSequence
    {
        /// <summary>
        /// Spacing in seconds between successive strikes within one sequence.
        /// </summary>
        private const float LightningDelay = 0.3f;
        /// <summary>
        /// Fixed radius around the boss for choosing targets. It is independent of the attack's own
        /// range.
        /// </summary>
        private const float BossRange = 50f;
        private const string LightningImpactVfx = "lightningAOE";

        // 진행 중인 코루틴 추적 (사망·리스폰 시 전체 취소용)
        private static readonly List<Coroutine> s_active = new List<Coroutine>();

        /// <summary>
        /// Null handles are skipped, so the list holds only real coroutines.
        /// </summary>
        public static void Track(Coroutine co)
        {
            if (co != null) s_active.Add(co);
        }

        // 진행 중인 번개 코루틴을 즉시 정지하고 목록 초기화
        public static void CancelAll()
        {
            // Each handle is stopped on the same plugin instance that started it.
            foreach (var co in s_active)
            {
                if (co != null)
                    Plugin.Instance.StopCoroutine(co);
            }
            if (s_active.Count > 0)
                Plugin.Log.LogInfo($"[Phase2] 코루틴 취소 {s_active.Count}개 (사망 또는 리스폰)");
            s_active.Clear();
        }

        /// <summary>
        /// Targets are gathered once, after the start delay, from the boss's position at that
        /// moment. Later strikes only reselect among those players.
        /// </summary>
        public static System.Collections.IEnumerator Execute(Humanoid boss)
        {
            float startDelay = EikthyrSummonConfig.LightningStartDelay.Value;
            if (startDelay > 0f)
                yield return new WaitForSeconds(startDelay);

            List<Player> targets = GetPlayersInRange(boss.transform.position, BossRange);
            // With no eligible player, no strike happens at all, even if LightningCount is
            // positive.
            if (targets.Count == 0) yield break;

            // A count of zero or less skips the loop, so nothing is struck.
            int count = EikthyrSummonConfig.LightningCount.Value;

            // Each round picks again, so one player can be struck several times. With count 3 and
            // a 0.3 s delay, the strikes span about 0.6 s.
            for (int i = 0; i < count; i++)
            {
                // 코루틴 실행 중 플레이어가 사망할 수 있으므로 매 회차 생존자만 재조회
                Player liveTarget = PickAliveTarget(targets);
                if (liveTarget == null) yield break;

                // The strike lands where the target stands right now. The hit is flagged dodgeable
                // and blockable further down.
                Vector3 center = liveTarget.transform.position;
                // The effect lives 2 seconds, overriding SpawnVfx's default of 3.
                SpawnVfx(LightningImpactVfx, center, 2f);

                bool hit = ApplyLightningDamage(liveTarget, center, boss);

                Plugin.Log.LogInfo($"[Phase2] 번개 #{i + 1}/{count} → {liveTarget.GetPlayerName()} 위치 착탄 (명중={hit})");

                yield return new WaitForSeconds(LightningDelay);
            }
        }

        /// <summary>
        /// 사거리(radius) 내 모든 살아있는 플레이어 수집
        /// 중심에서 안전 반경(SafeZone) 이내의 플레이어는 제외
        /// </summary>
        private static List<Player> GetPlayersInRange(Vector3 center, float radius)
        {
            // Players within safeRadius of the boss are excluded; zero or less disables this zone.
            // Example: safe radius 5 skips a player at 3 m, keeps one at 20 m, and BossRange drops
            // one at 60 m.
            float safeRadius = EikthyrSummonConfig.LightningSafeZoneRadius.Value;
            List<Player> result = new List<Player>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float dist = Vector3.Distance(p.transform.position, center);
                if (dist > radius) continue;
                if (safeRadius > 0f && dist <= safeRadius) continue;
                result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// 대상 목록에서 현재 살아있는 플레이어를 무작위로 선택.
        /// 코루틴 실행 중 사망한 플레이어는 제외한다.
        /// </summary>
        private static Player PickAliveTarget(List<Player> players)
        {
            // Filtering on every call stops a player who died mid-sequence from being chosen. An
            // empty result returns null and ends the sequence.
            List<Player> alive = new List<Player>();
            foreach (Player p in players)
            {
                if (p != null && !p.IsDead()) alive.Add(p);
            }
            if (alive.Count == 0) return null;
            // The int overload of Random.Range excludes the upper bound, so the index stays within
            // 0..Count-1.
            return alive[Random.Range(0, alive.Count)];
        }

        private static bool ApplyLightningDamage(Character target, Vector3 pos, Character boss)
        {
            // Health is read before and after Damage, and the return value reports whether it
            // actually dropped. Any hit that leaves health unchanged returns false.
            float healthBefore = target.GetHealth();

            // 밀림 방향: 보스 중심에서 대상 방향
            Vector3 knockDir = target.transform.position - boss.transform.position;
            knockDir.y = 0f;
            // If the target stands on the boss centre, its own facing is used as the knockback
            // direction.
            if (knockDir.sqrMagnitude < 0.01f)
                knockDir = target.transform.forward;
            knockDir.Normalize();

            // 데미지 구성
            HitData hit = new HitData();
            hit.m_damage.m_blunt = EikthyrSummonConfig.LightningDamageBlunt.Value;
            hit.m_damage.m_slash = EikthyrSummonConfig.LightningDamageSlash.Value;
            hit.m_damage.m_pierce = EikthyrSummonConfig.LightningDamagePierce.Value;
            hit.m_damage.m_lightning = EikthyrSummonConfig.LightningDamageLightning.Value;

            // 화염 도트(Burning) 시드
            float dotMin = EikthyrSummonConfig.LightningDotMinDamage.Value;
            float dotMax = EikthyrSummonConfig.LightningDotMaxDamage.Value;
            float dotDur = EikthyrSummonConfig.LightningDotDuration.Value;
            // Fire damage is a random per-second value times the duration. With min 2, max 4 and
            // duration 5 it lands between 10 and 20. A duration of zero or less adds no fire.
            float fireSeed = dotDur > 0f ? UnityEngine.Random.Range(dotMin, dotMax) * dotDur : 0f;
            hit.m_damage.m_fire = fireSeed;

            hit.m_point = pos;
            hit.m_dir = knockDir;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_pushForce = EikthyrSummonConfig.LightningPushForce.Value;
            hit.m_hitType = HitData.HitType.EnemyHit;
            // The boss is recorded as the attacker of this hit.
            hit.SetAttacker(boss);

            target.Damage(hit);

            bool didDamage = target.GetHealth() < healthBefore;
            // The Burning check only decides what is logged. It doesn't change the returned
            // result.
            if (didDamage && fireSeed > 0f)
            {
                bool burning = target.GetSEMan()?.HaveStatusEffect("Burning".GetStableHashCode()) ?? false;
                Plugin.Log.LogInfo($"[Phase2] 화염 시드 {fireSeed:F0} 적용 → Burning 상태이상=" +
                    (burning ? "부여됨" : "미부여(임계값 미달 등 — LightningDotMinDamage/MaxDamage 확인 필요)"));
            }
            return didDamage;
        }

        private static void SpawnVfx(string prefabName, Vector3 pos, float lifetime = 3f)
        {
            BossVFXManager.PlayGlobal(prefabName, pos, lifetime);
        }
    }

    // =========================================================
    // Dragon 「감전」 커스텀 상태이상
    // =========================================================

    /// <summary>
    /// ObjectDB.Awake/CopyOtherDB 시점에 원본 상태이상 'Tared'를 복제해
    /// m_StatusEffects에 등록한다.
    /// 이미 만든 복제본이 리스트에서 빠져 있으면 다시 등록한다.
    /// </summary>
    [HarmonyPatch]
    internal static class DragonFearShockStatusEffectSetup
    {
        private const string SourceEffectName = "Tared";
        private const string VisualSourceEffectName = "Lightning";

        /// <summary>
        /// Set once, when the clone is made, and reused on later calls. While it is null the block
        /// patch below does nothing.
        /// </summary>
        internal static StatusEffect Instance { get; private set; }

        /// <summary>
        /// Both database setup paths are patched, so the clone is registered whichever one fills
        /// the list.
        /// </summary>
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            // With the feature off nothing is registered and Instance stays null.
            if (!ModerConfig.FearEnabled.Value) return;

            // 참조가 살아있어도 리스트에서 유실됐으면 다시 넣는다.
            if (Instance != null)
            {
                // The existing clone is re-added rather than cloned again, so its hash and
                // settings stay the same across calls.
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    Plugin.Log.LogWarning(
                        $"[Dragon:감전] '{Instance.m_name}' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함 " +
                        "(CopyOtherDB의 리스트 교체로 추정)");
                }
                return;
            }

            // Needs "Tared" in the database. If it is missing nothing is created, Instance stays
            // null, and a later call tries again.
            StatusEffect source = __instance.GetStatusEffect(SourceEffectName.GetStableHashCode());
            if (source == null)
            {
                Plugin.Log.LogWarning($"[Dragon:감전] 원본 상태이상 '{SourceEffectName}' 을 찾을 수 없음 — 감전 이동저하 비활성화");
                return;
            }

            // The copy leaves the source effect untouched. DontDestroyOnLoad keeps the copy across
            // scene loads.
            StatusEffect clone = UnityEngine.Object.Instantiate(source);
            clone.name = "DragonFearShock";
            UnityEngine.Object.DontDestroyOnLoad(clone);

            s_nameHashField?.SetValue(clone, 0); // → Object.name("DragonFearShock") 기준 해싱
            clone.m_name = "Shocked"; // 표시명
            // Duration comes from config, in seconds.
            clone.m_ttl = ModerConfig.FearShockDuration.Value;

            // 이동속도 감소: SE_Stats.m_speedModifier
            if (clone is SE_Stats statsEffect && s_speedModifierField != null)
            {
                // Only applied when the source is an SE_Stats and the field was found. Example: 40
                // becomes -0.4, and 150 is clamped to 100, giving -1.
                float slowPercent = Mathf.Clamp(ModerConfig.FearShockSlowPercent.Value, 0f, 100f);
                s_speedModifierField.SetValue(statsEffect, -(slowPercent / 100f));
            }

            // 시각: 'Lightning' 상태이상의 아이콘·이펙트·메시지로 교체
            StatusEffect visualSource = __instance.GetStatusEffect(VisualSourceEffectName.GetStableHashCode());
            // Only presentation and message fields are taken over. The duration and slow set above
            // stay in place.
            if (visualSource != null)
            {
                clone.m_icon = visualSource.m_icon;
                clone.m_startEffects = visualSource.m_startEffects;
                clone.m_stopEffects = visualSource.m_stopEffects;
                clone.m_startMessageType = visualSource.m_startMessageType;
                clone.m_startMessage = visualSource.m_startMessage;
                clone.m_stopMessageType = visualSource.m_stopMessageType;
                clone.m_stopMessage = visualSource.m_stopMessage;
                clone.m_repeatMessageType = visualSource.m_repeatMessageType;
                clone.m_repeatMessage = visualSource.m_repeatMessage;
                clone.m_repeatInterval = visualSource.m_repeatInterval;
            }
            else
            {
                Plugin.Log.LogWarning($"[Dragon:감전] 시각 소스 '{VisualSourceEffectName}' 을 찾을 수 없음 — '{SourceEffectName}'의 원본 아이콘/이펙트/메시지를 그대로 사용");
            }

            // Added before Instance is set, so later calls take the early re-add branch.
            __instance.m_StatusEffects.Add(clone);
            Instance = clone;
            Plugin.Log.LogInfo($"[Dragon:감전] '{SourceEffectName}' 복제(+'{VisualSourceEffectName}' 시각/메시지 이식) → " +
                $"'{clone.m_name}' 등록 완료 (hash={clone.NameHash()}, ttl={clone.m_ttl}s, " +
                $"slow={ModerConfig.FearShockSlowPercent.Value}%, icon={(clone.m_icon != null ? clone.m_icon.name : "없음")}, " +
                $"startMessage=\"{clone.m_startMessage}\")");
        }

        private static readonly FieldInfo s_nameHashField =
            AccessTools.Field(typeof(StatusEffect), "m_nameHash");

        private static readonly FieldInfo s_speedModifierField =
            AccessTools.Field(typeof(SE_Stats), "m_speedModifier");
    }

    /// <summary>
    /// Humanoid.BlockAttack 처리 중 감전 상태이상 해시(hit.m_statusEffectHash)가
    /// 0으로 지워지면 원래 값으로 되돌려 방어 후에도 감전이 부여되게 한다.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class DragonFearShockBlockPreservePatch
    {
        [HarmonyPrefix]
        public static void Prefix(HitData hit, out int __state)
        {
            // Saves the hash before the block logic runs. Harmony hands __state to the postfix.
            __state = hit.m_statusEffectHash;
        }

        [HarmonyPostfix]
        public static void Postfix(HitData hit, int __state)
        {
            StatusEffect shock = DragonFearShockStatusEffectSetup.Instance;
            // Acts only when the incoming hit carried the shock effect's hash.
            if (shock == null || __state != shock.NameHash()) return;

            // Only a hash cleared to zero is restored. Any other value left by blocking is kept.
            if (hit.m_statusEffectHash == 0)
                hit.m_statusEffectHash = __state;
        }
    }
}
