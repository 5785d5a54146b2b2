/*
 * Adds the side effects of a boss-fight head puzzle. A wrong answer applies a cloned, relabelled
 * copy of the vanilla Encumbered status effect. A player carrying that effect or the curse shows a
 * looping particle effect on every peer through a routed RPC. A correct kill stuns the boss, and a
 * countdown heals the boss when it expires. Stun and timer state live in keys on the boss ZDO:
 * only the owner writes them, and any peer can read them to block motion and attacks or to draw
 * the floating countdown. The meteor patches form a chain: FireProjectileBurst marks the boss,
 * SpawnAbility.Setup sees the mark, scales the spawn counts for that call and registers the
 * spawner, and SetupProjectile arms a one-shot flag for that spawner.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace bossadd.Patches
{
    /// <summary>
    /// Hooks both ObjectDB.Awake and CopyOtherDB so that every live database instance receives the
    /// clone. On the first pass, with no ZNetScene yet, the vanilla effect can be missing, and a
    /// later pass creates the clone.
    /// </summary>
    [HarmonyPatch]
    internal static class YagluthHeadWrongEnervateStatusEffectSetup
    {
        internal const string NameLocKey = "bossadd_yagluth_wrongenervate_name";
        internal const string TooltipLocKey = "bossadd_yagluth_wrongenervate_tooltip";
        internal const string StartMessageLocKey = "bossadd_yagluth_wrongenervate_startmsg";

        /// <summary>
        /// Created at most once and then shared. Later ObjectDB instances get this same object
        /// added, so its NameHash stays the same for the rest of the session.
        /// </summary>
        internal static StatusEffect Instance { get; private set; }

        private static readonly FieldInfo s_nameHashField =
            AccessTools.Field(typeof(StatusEffect), "m_nameHash");
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            if (!YagluthConfig.HeadPatternEnabled.Value)
                return;
            // Once the clone exists, a new database only has it re-added when its list lacks it.
            // It is never cloned a second time.
            if (Instance != null)
            {
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    Plugin.Log.LogInfo("[GoblinKing:머리패턴] '" + Instance.name +
                        "' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함");
                }
                return;
            }

            StatusEffect origEncumbered = YagluthCurseEncumberedIconSuppressPatch.GetVanillaEncumbered(__instance);
            if (origEncumbered == null)
            {
                if (ZNetScene.instance == null)
                    Plugin.Log.LogInfo("[GoblinKing:머리패턴] vanilla 중량초과(Encumbered) 상태이상 미발견" +
                        "(메인 메뉴 첫 패스로 추정) — 월드 로드 시 재시도됨");
                else
                    Plugin.Log.LogWarning("[GoblinKing:머리패턴] vanilla 중량초과(Encumbered) " +
                        "상태이상을 찾을 수 없음 — 오답 탈력 비활성화");
                return;
            }

            // Cloning keeps the vanilla effect's gameplay behaviour while the name and texts
            // change. DontDestroyOnLoad keeps Instance valid across scene loads.
            StatusEffect wrongEnervate = UnityEngine.Object.Instantiate(origEncumbered);
            wrongEnervate.name = "YagluthHeadWrongEnervate";
            UnityEngine.Object.DontDestroyOnLoad(wrongEnervate);
            // Clears the hash copied from the vanilla effect, so the clone does not carry the
            // original's cached identity. NameHash is only read after m_name has been reassigned.
            s_nameHashField?.SetValue(wrongEnervate, 0);
            wrongEnervate.m_name = "$" + NameLocKey;
            wrongEnervate.m_tooltip = "$" + TooltipLocKey;
            // The duration is read from config only when the clone is made. A later config change
            // does not touch the existing Instance, but the VFX trigger below reads the live
            // value.
            wrongEnervate.m_ttl = YagluthConfig.HeadWrongEnervateDuration.Value;
            wrongEnervate.m_startMessage = "$" + StartMessageLocKey;
            wrongEnervate.m_stopMessage = "";
            wrongEnervate.m_repeatMessage = "";
            __instance.m_StatusEffects.Add(wrongEnervate);
            Instance = wrongEnervate;
            Plugin.Log.LogInfo(
                "[GoblinKing:머리패턴] vanilla 중량초과 복제(오답 전용) → 로컬라이즈드 이름/설명/메시지 등록 완료 " +
                "(hash=" + wrongEnervate.NameHash() + ", ttl=" + wrongEnervate.m_ttl + "s)");
        }
    }

    /// <summary>
    /// Localization is found by name at runtime. If it is absent, TargetMethod returns null,
    /// s_addWord stays null and Postfix does nothing.
    /// </summary>
    [HarmonyPatch]
    internal static class YagluthHeadWrongEnervateLocalizationPatch
    {
        private static readonly Type s_locType = AccessTools.TypeByName("Localization");
        private static readonly MethodInfo s_addWord = s_locType != null
            ? AccessTools.Method(s_locType, "AddWord", new[] { typeof(string), typeof(string) })
            : null;

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            if (s_locType == null)
                return null;
            return AccessTools.Method(s_locType, "SetupLanguage", new[] { typeof(string) });
        }

        [HarmonyPostfix]
        public static void Postfix(object __instance, string language)
        {
            if (s_addWord == null)
                return;
            bool isKo = language == "Korean";

            string name = isKo ? "탈력" : "Enervated";
            string tooltip = isKo
                ? "야글루스 머리의 오답 처치로 탈력 상태가 되었습니다. 온몸에 힘이 빠져 달리지 못하고 천천히 걸을 수밖에 없습니다."
                : "A wrong-answer head kill has enervated you. "
                    + "Your strength drains away — you cannot run and can only walk slowly.";
            string startMsg = isKo
                ? "잘못된 머리를 처치해 몸에 힘이 들어가지 않습니다"
                : "Killing the wrong head has drained the strength from your body";

            s_addWord.Invoke(__instance, new object[]
            {
                YagluthHeadWrongEnervateStatusEffectSetup.NameLocKey, name
            });
            s_addWord.Invoke(__instance, new object[]
            {
                YagluthHeadWrongEnervateStatusEffectSetup.TooltipLocKey, tooltip
            });
            s_addWord.Invoke(__instance, new object[]
            {
                YagluthHeadWrongEnervateStatusEffectSetup.StartMessageLocKey, startMsg
            });
        }
    }

    internal static class YagluthHeadWrongEnervateHandler
    {
        /// <summary>
        /// Returns false when the clone was never created, for example when the pattern is disabled
        /// or the vanilla effect was not found.
        /// </summary>
        public static bool HasEnervate(Player player)
        {
            StatusEffect se = YagluthHeadWrongEnervateStatusEffectSetup.Instance;
            if (se == null || player == null)
                return false;
            return player.GetSEMan()?.HaveStatusEffect(se.NameHash()) ?? false;
        }
    }

    /// <summary>
    /// Keeps one looping effect per player ZDOID. OnSync creates it or extends it, and SyncTick
    /// removes it once network time passes its end. This runs on every peer that receives the RPC.
    /// </summary>
    internal static class YagluthEnervateVfxHandler
    {
        private const string EffectName = "fx_summon_skeleton";
        private sealed class Entry
        {
            public GameObject Go;
            public float EndNetTime;
        }

        private static readonly Dictionary<ZDOID, Entry> s_active =
            new Dictionary<ZDOID, Entry>();

        public static void OnSync(ZDOID playerId, float endNetTime)
        {
            // A repeated sync for a player who already shows the effect only moves the end time,
            // so reapplying the effect never stacks a second particle object.
            if (s_active.TryGetValue(playerId, out Entry existing))
            {
                existing.EndNetTime = endNetTime;
                return;
            }

            GameObject playerGo = ZNetScene.instance?.FindInstance(playerId);
            if (playerGo == null)
                return;
            Character ch = playerGo.GetComponent<Character>();
            // Places the effect at the character's feet: the centre point minus half the height
            // along the up axis. For example, a centre at y=1.0 with height 1.8 gives 1.0-0.9=0.1.
            Vector3 pos = ch != null
                ? ch.GetCenterPoint() - playerGo.transform.up * (ch.GetHeight() * 0.5f)
                : playerGo.transform.position;
            GameObject go = BossVFXManager.SpawnSafe(EffectName, pos, Quaternion.identity);
            if (go == null)
                return;

            // Forces every particle system, inactive children included, to loop with no stop
            // action, and takes the instance's own timer away. The one-shot effect then keeps
            // playing until SyncTick destroys it.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
            }
            foreach (TimedDestruction timer in go.GetComponentsInChildren<TimedDestruction>(true))
                UnityEngine.Object.DestroyImmediate(timer);
            BossVFXManager.ApplyParticleScale(go, YagluthConfig.EnervateVFXScale.Value);
            // worldPositionStays=true keeps the feet position computed above while the effect
            // follows the player from then on.
            go.transform.SetParent(playerGo.transform, true);
            s_active[playerId] = new Entry { Go = go, EndNetTime = endNetTime };
            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 탈력 이펙트 생성(지속형) — 대상={playerId}, 종료시각={endNetTime:F1}");
        }

        /// <summary>
        /// Also drops entries whose object is already gone, for example one destroyed along with
        /// its parent player. Keys are collected first and removed after the loop, because the
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        public static void SyncTick()
        {
            if (s_active.Count == 0 || ZNet.instance == null)
                return;
            List<ZDOID> removeList = null;
            double t = ZNet.instance.GetTimeSeconds();
            foreach (KeyValuePair<ZDOID, Entry> kvp in s_active)
            {
                if (kvp.Value.Go == null || t >= kvp.Value.EndNetTime)
                {
                    if (kvp.Value.Go != null)
                        BossVFXManager.SafeDestroy(kvp.Value.Go);
                    (removeList ?? (removeList = new List<ZDOID>())).Add(kvp.Key);
                }
            }
            if (removeList != null)
                foreach (ZDOID id in removeList)
                    s_active.Remove(id);
        }
    }

    /// <summary>
    /// Wires the VFX sync through a single routed RPC. s_registeredOn keeps registration to one
    /// call per routed RPC instance while allowing retries until ZRoutedRpc.instance exists.
    /// </summary>
    internal static class YagluthEnervateVfxSync
    {
        private const string Rpc = "BossAdd_YagluthEnervateVfx";
        /// <summary>The routed RPC instance the handler is on; a new network session brings a new one.</summary>
        private static ZRoutedRpc s_registeredOn;

        public static void RegisterRpc()
        {
            if (s_registeredOn == ZRoutedRpc.instance || ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.Register<ZDOID, float>(Rpc,
                (_, playerId, endNetTime) => YagluthEnervateVfxHandler.OnSync(playerId, endNetTime));
            s_registeredOn = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Registers lazily when needed. If registration is still impossible, the message is
        /// dropped rather than sent to an unregistered name.
        /// </summary>
        public static void Broadcast(ZDOID playerId, float endNetTime)
        {
            if (ZRoutedRpc.instance == null)
                return;
            if (s_registeredOn != ZRoutedRpc.instance)
                RegisterRpc();
            if (s_registeredOn != ZRoutedRpc.instance)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, playerId, endNetTime);
        }
    }

    /// <summary>
    /// Both the ZNet and the ZNetScene Awake call RegisterRpc, and whichever finds ZRoutedRpc first
    /// registers it. The guard makes the later call on the same instance do nothing.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class YagluthEnervateVfxSync_ZNetPatch
    {
        [HarmonyPostfix]
        public static void Postfix() => YagluthEnervateVfxSync.RegisterRpc();
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class YagluthEnervateVfxSync_ZNetScenePatch
    {
        [HarmonyPostfix]
        public static void Postfix() => YagluthEnervateVfxSync.RegisterRpc();
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class YagluthEnervateVfxTriggerPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance, HitData hit)
        {
            if (hit == null || !__instance.IsOwner())
                return;
            if (!(__instance is Player player))
                return;

            StatusEffect wrongSe = YagluthHeadWrongEnervateStatusEffectSetup.Instance;
            StatusEffect curseSe = YagluthCurseStatusEffectSetup.Instance;
            bool isWrongEnervate = wrongSe != null && hit.m_statusEffectHash == wrongSe.NameHash();
            // The wrong-answer check wins. The curse is only tested when the hash did not match
            // the wrong-answer effect.
            bool isCurse = !isWrongEnervate && curseSe != null
                && hit.m_statusEffectHash == curseSe.NameHash();
            if (!isWrongEnervate && !isCurse)
                return;

            StatusEffect applied = isWrongEnervate ? wrongSe : curseSe;
            if (!(player.GetSEMan()?.HaveStatusEffect(applied.NameHash()) ?? false))
                return;

            float duration = isWrongEnervate
                ? YagluthConfig.HeadWrongEnervateDuration.Value
                : YagluthConfig.CurseDuration.Value;
            // With no ZNet the end time is just the duration. The value is cast to float to match
            // the RPC signature.
            float endNetTime = (float)((ZNet.instance?.GetTimeSeconds() ?? 0.0) + duration);
            YagluthEnervateVfxSync.Broadcast(player.GetZDOID(), endNetTime);
            Plugin.Log.LogInfo("[GoblinKing:머리패턴] " + player.GetPlayerName() +
                " 탈력 이펙트 동기화 브로드캐스트" +
                "(" + (isWrongEnervate ? "오답" : "저주링") +
                ", 종료시각=" + endNetTime.ToString("F1") + ")");
        }
    }

    /// <summary>
    /// Stores the stun end in the boss ZDO under K_StunUntil as network time, so IsStunned gives
    /// the same answer on every peer. Only the owner writes the value.
    /// </summary>
    internal static class YagluthHeadStunHandler
    {
        private const string K_StunUntil = "bossadd_yagluth_head_stununtil";

        private static readonly FieldInfo s_currentAttackField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private static readonly MethodInfo s_attackStopMethod =
            AccessTools.Method(typeof(Attack), "Stop");
        /// <summary>
        /// Built once from the private Attack.Stop. It is null if the method is not found, and
        /// StopCurrentAttack then skips.
        /// </summary>
        private static readonly Action<Attack> s_attackStopDelegate =
            s_attackStopMethod != null
                ? AccessTools.MethodDelegate<Action<Attack>>(s_attackStopMethod)
                : null;
        private static bool s_stopDelegateFailLogged;

        /// <summary>
        /// Owner only. If a wrong answer or timeout was recorded earlier, it only bumps the no-stun
        /// message sequence and returns before the ForceSendZDO at the end. Otherwise it bumps the
        /// correct-answer sequence and, for a positive duration, writes the stun end, stops the
        /// current attack, staggers the boss and zeroes its move direction.
        /// </summary>
        public static void Apply(Character boss)
        {
            if (boss == null || !boss.IsOwner())
                return;

            if (YagluthHeadState.GetWrongOccurred(boss))
            {
                YagluthHeadState.BumpCorrectNoStunMsgSeq(boss);
                Plugin.Log.LogInfo(
                    "[GoblinKing:머리패턴] 오답 이력 있음 — 무력화 생략(무적 해제만 적용됨), " +
                    "CorrectNoStunMessage 표시.");
                return;
            }
            else
            {
                YagluthHeadState.BumpCorrectMsgSeq(boss);

                float stunDuration = YagluthConfig.HeadStunDuration.Value;
                if (stunDuration > 0f && ZNet.instance != null)
                {
                    ZNetView zn = boss.GetComponent<ZNetView>();
                    ZDO bossZdo = zn?.GetZDO();
                    if (bossZdo == null)
                    {
                        Plugin.Log.LogError(
                            "[GoblinKing:머리패턴] 무력화 적용 실패 — 보스 ZDO를 가져오지 못함(ZNetView 없음?).");
                    }
                    else
                    {
                        // Example: at network time 500.0 with a duration of 8, the stored value is
                        // 508.0. A duration of 0 skips the stun but still sends the message bump.
                        double stunUntil = ZNet.instance.GetTimeSeconds() + stunDuration;
                        bossZdo.Set(K_StunUntil, (float)stunUntil);
                        StopCurrentAttack(boss);
                        boss.Stagger(Vector3.zero);
                        boss.SetMoveDir(Vector3.zero);
                        Plugin.Log.LogInfo(
                            $"[GoblinKing:머리패턴] 정답 효과 적용 — 무력화 시작({stunDuration:F0}s), " +
                            $"현재시각={ZNet.instance.GetTimeSeconds():F1}, 계산된종료시각={stunUntil:F1}");
                    }
                }
            }
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        /// <summary>
        /// Reads the private m_currentAttack by reflection. A missing field or delegate is logged
        /// once through s_stopDelegateFailLogged, and a throwing Stop is only logged as a warning.
        /// </summary>
        private static void StopCurrentAttack(Character boss)
        {
            if (!(boss is Humanoid humanoid))
                return;
            if (s_currentAttackField == null || s_attackStopDelegate == null)
            {
                if (!s_stopDelegateFailLogged)
                {
                    s_stopDelegateFailLogged = true;
                    Plugin.Log.LogError(
                        "[GoblinKing:머리패턴] Attack.Stop 델리게이트/필드 준비 실패 — 진행 중 " +
                        "공격 강제 중단이 비활성화됩니다(Stagger 연출만으로 대체 시도, 신뢰도 낮음).");
                }
                return;
            }
            var current = s_currentAttackField.GetValue(humanoid) as Attack;
            if (current == null)
                return;
            try
            {
                s_attackStopDelegate(current);
                Plugin.Log.LogInfo(
                    "[GoblinKing:머리패턴] 무력화 시작 — 진행 중이던 공격 강제 Stop() 호출됨");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    $"[GoblinKing:머리패턴] Attack.Stop() 호출 실패 — {ex}");
            }
        }

        /// <summary>
        /// Keyed by GameObject instance ID. s_vfxFailed remembers a boss whose VFX failed to spawn,
        /// so spawning is not retried every tick until that stun ends.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastVfxSpawn = new Dictionary<int, float>();
        private static readonly HashSet<int> s_vfxFailed = new HashSet<int>();

        /// <summary>
        /// While the boss is stunned, spawns the configured effect at most once per interval. When
        /// the boss is not stunned, both entries are cleared, so the next stun tries again.
        /// </summary>
        public static void SyncStunVfx(Character boss)
        {
            int id = boss.gameObject.GetInstanceID();
            if (!IsStunned(boss))
            {
                s_lastVfxSpawn.Remove(id);
                s_vfxFailed.Remove(id);
                return;
            }
            if (s_vfxFailed.Contains(id))
                return;
            string vfxName = YagluthConfig.HeadStunVFX.Value;
            if (string.IsNullOrEmpty(vfxName))
                return;
            // The interval has a floor of 0.02s. With 0.5, a spawn at 10.0 blocks spawns until
            // 10.5, and each effect is destroyed after 1.0s, so consecutive spawns overlap by
            // 0.5s. This uses the local Time.time, not network time.
            float interval = Mathf.Max(0.02f, YagluthConfig.HeadStunVFXInterval.Value);
            float now = Time.time;
            if (s_lastVfxSpawn.TryGetValue(id, out float last) && now - last < interval)
                return;
            s_lastVfxSpawn[id] = now;
            GameObject go = BossVFXManager.SpawnSafe(
                vfxName, boss.GetCenterPoint(), Quaternion.identity);
            if (go == null)
            {
                s_vfxFailed.Add(id);
                return;
            }
            BossVFXManager.ApplyParticleScale(go, YagluthConfig.HeadStunVFXScale.Value);
            BossVFXManager.SafeDestroy(go, interval + 0.5f);
        }

        /// <summary>
        /// Works on any peer. A stored 0 means no stun was ever set, so it counts as not stunned.
        /// </summary>
        public static bool IsStunned(Character boss)
        {
            if (boss == null || ZNet.instance == null)
                return false;
            ZNetView zn = boss.GetComponent<ZNetView>();
            ZDO bossZdo = zn?.GetZDO();
            if (bossZdo == null)
                return false;
            float until = bossZdo.GetFloat(K_StunUntil, 0f);
            return until > 0f && ZNet.instance.GetTimeSeconds() < until;
        }

        private static float GetStunUntil(Character boss)
        {
            ZNetView zn = boss?.GetComponent<ZNetView>();
            ZDO bossZdo = zn?.GetZDO();
            if (bossZdo == null)
                return 0f;
            return bossZdo.GetFloat(K_StunUntil, 0f);
        }

        /// <summary>
        /// Owner only. MonsterAI.enabled is written only when it differs from !stunned, so it is
        /// switched off during the stun and back on afterwards. Example: enabled=true and
        /// stunned=true are equal, so it is set to false.
        /// </summary>
        public static void SyncTick(Character boss)
        {
            if (!boss.IsOwner())
                return;
            bool stunned = IsStunned(boss);
            MonsterAI ai = boss.GetComponent<MonsterAI>();
            if (ai != null && ai.enabled == stunned)
                ai.enabled = !stunned;
            if (stunned)
                boss.SetMoveDir(Vector3.zero);
        }
    }

    /// <summary>
    /// Returning false skips the original UpdateMotion: always for heads, and for the GoblinKing
    /// prefab only while it is stunned.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class YagluthControlledMotionSkipPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            if (YagluthHeadState.IsHead(__instance))
                return false;
            if (Utils.GetPrefabName(__instance.gameObject) == "GoblinKing"
                && YagluthHeadStunHandler.IsStunned(__instance))
                return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class YagluthHeadStunAttackBlockPatch
    {
        /// <summary>
        /// While the GoblinKing is stunned, the original StartAttack is skipped and __result=false
        /// reports to callers that no attack started.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing")
                return true;
            if (!YagluthHeadStunHandler.IsStunned(__instance))
                return true;
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// K_EndAt holds the countdown end as network time, and K_Fired is the one-shot guard. Start,
    /// which is owner only, writes a new end time and resets the guard. A limit of 0 or less leaves
    /// no timer.
    /// </summary>
    internal static class YagluthHeadTimeLimitHandler
    {
        private const string K_EndAt = "bossadd_yagluth_head_timelimit_endat";
        private const string K_Fired = "bossadd_yagluth_head_timelimit_fired";

        public static void Start(Character boss)
        {
            if (boss == null || !boss.IsOwner() || ZNet.instance == null)
                return;
            float limit = YagluthConfig.HeadTimeLimit.Value;
            if (limit <= 0f)
                return;
            ZNetView zn = boss.GetComponent<ZNetView>();
            ZDO bossZdo = zn?.GetZDO();
            if (bossZdo == null)
                return;
            double endTime = ZNet.instance.GetTimeSeconds() + limit;
            bossZdo.Set(K_EndAt, (float)endTime);
            bossZdo.Set(K_Fired, false);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 제한시간 타이머 시작 — {limit:F0}s(종료시각={endTime:F1})");
        }

        /// <summary>
        /// Acts only in the Active phase, once per timer. K_Fired is set and sent before the heal,
        /// so repeated ticks do nothing. The heal is max health times percent/100, for example 5000
        /// at 10% gives 500, and a value of 0 or less skips the heal. Setting the wrong-answer
        /// history makes a later correct kill skip the stun in Apply.
        /// </summary>
        public static void CheckExpiry(Character boss)
        {
            if (YagluthHeadState.GetPhase(boss) != YagluthHeadPatternPhase.Active)
                return;
            if (ZNet.instance == null)
                return;
            ZNetView zn = boss.GetComponent<ZNetView>();
            ZDO bossZdo = zn?.GetZDO();
            if (bossZdo == null)
                return;
            bool fired = bossZdo.GetBool(K_Fired, false);
            if (fired)
                return;
            float endAt = bossZdo.GetFloat(K_EndAt, 0f);
            if (endAt <= 0f)
                return;
            if (ZNet.instance.GetTimeSeconds() < endAt)
                return;
            bossZdo.Set(K_Fired, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            float healPercent = YagluthConfig.HeadWrongBossHealPercent.Value;
            float healAmount = boss.GetMaxHealth() * (healPercent / 100f);
            if (healAmount > 0f)
            {
                boss.Heal(healAmount, false);
                YagluthHeadWrongEffectHandler.PlayBossHealVfx(boss);
            }
            YagluthHeadState.SetWrongOccurred(boss, true);
            YagluthHeadState.BumpTimeoutMsgSeq(boss);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 제한시간 초과 — 보스 체력 회복={healAmount:F0}({healPercent:F0}%), " +
                "오답이력=True로 기록(이후 무력화 생략), 머리/무적 유지·패턴 계속 진행, " +
                "타이머 표시 종료");
        }

        /// <summary>
        /// The text is an empty string, which clears it, outside Active, after the timer fired or
        /// with no timer. Rounding up means 61.2s left shows 62, which is "01:02". The text is
        /// assigned only when it changes.
        /// </summary>
        public static void UpdateTimerDisplay(Character head, Character boss)
        {
            YagluthHeadTimerMarker marker = head.gameObject.GetComponent<YagluthHeadTimerMarker>();
            if (marker == null || marker.Text == null)
                return;
            string display = "";
            if (boss != null && ZNet.instance != null &&
                YagluthHeadState.GetPhase(boss) == YagluthHeadPatternPhase.Active)
            {
                ZNetView zn = boss.GetComponent<ZNetView>();
                ZDO bossZdo = zn?.GetZDO();
                if (bossZdo != null && !bossZdo.GetBool(K_Fired, false))
                {
                    float endAt = bossZdo.GetFloat(K_EndAt, 0f);
                    if (endAt > 0f)
                    {
                        double now = ZNet.instance.GetTimeSeconds();
                        int totalSeconds = Mathf.CeilToInt(Mathf.Max(0f, endAt - (float)now));
                        display = $"{totalSeconds / 60:00}:{totalSeconds % 60:00}";
                    }
                }
            }
            if (marker.Text.text != display)
                marker.Text.text = display;
        }
    }

    internal sealed class YagluthHeadTimerMarker : MonoBehaviour
    {
        public TextMesh Text;
    }

    /// <summary>
    /// Turns the text every frame so its forward points away from the main camera, which keeps the
    /// TextMesh readable from the viewer's side.
    /// </summary>
    internal sealed class YagluthHeadTimerBillboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;
            transform.rotation =
                Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }

    /// <summary>
    /// Logs each anim|projectile combination once. When meteors are enabled, the projectile name
    /// contains the filter (ignoring case) and the HP gate passes, the boss's instance ID stays in
    /// s_firingMeteorBurst only while the original burst runs. __state carries the ID to Postfix,
    /// and 0 means nothing to remove.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class YagluthMeteorBurstPatch
    {
        private static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_animField =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");
        private static readonly FieldInfo s_attackProjectileField =
            AccessTools.Field(typeof(Attack), "m_attackProjectile");

        private static readonly HashSet<string> s_loggedCombos = new HashSet<string>();
        private static bool s_fieldsLogged;

        public static bool IsFiringMeteorBurst(Character owner)
        {
            return owner != null && s_firingMeteorBurst.Contains(owner.gameObject.GetInstanceID());
        }

        private static readonly HashSet<int> s_firingMeteorBurst = new HashSet<int>();

        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out int __state)
        {
            __state = 0;
            if (s_charField == null || s_animField == null)
                return;
            var character = s_charField.GetValue(__instance) as Character;
            if (character == null)
                return;
            if (Utils.GetPrefabName(character.gameObject) != "GoblinKing")
                return;

            // A null animation name becomes "", so the combo key and the log never hold null.
            string anim = s_animField.GetValue(__instance) as string ?? "";
            GameObject projPrefab = s_attackProjectileField?.GetValue(__instance) as GameObject;
            string projName = projPrefab != null ? projPrefab.name : "(null)";

            string combo = anim + "|" + projName;
            if (s_loggedCombos.Add(combo))
                Plugin.Log.LogInfo(
                    $"[GoblinKing:발사체:진단] FireProjectileBurst 감지 — anim='{anim}', " +
                    $"발사체프리팹='{projName}'");

            if (!YagluthConfig.MeteorEnabled.Value)
                return;
            string filter = YagluthConfig.MeteorProjectileNameFilter.Value;
            if (string.IsNullOrEmpty(filter))
                return;
            if (projPrefab == null)
                return;
            if (projName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                return;
            if (!s_fieldsLogged)
            {
                s_fieldsLogged = true;
                Plugin.Log.LogInfo(
                    $"[GoblinKing:운석:진단] 식별됨(발사체='{projName}', anim='{anim}')");
            }

            float max = character.GetMaxHealth();
            if (max <= 0f)
                return;
            // Example: 2000 of 5000 health gives 40, which HPThresholdLatchState checks under the
            // key "yagluth_meteor" against the configured threshold.
            float currentHpPercent = character.GetHealth() / max * 100f;
            if (!HPThresholdLatchState.HasReached(
                    character, "yagluth_meteor",
                    currentHpPercent, YagluthConfig.MeteorHPThreshold.Value))
                return;

            int id = character.gameObject.GetInstanceID();
            s_firingMeteorBurst.Add(id);
            __state = id;
        }

        [HarmonyPostfix]
        public static void Postfix(int __state)
        {
            if (__state != 0)
                s_firingMeteorBurst.Remove(__state);
        }
    }

    /// <summary>
    /// Only when the owner is inside a marked meteor burst: it registers the spawner and scales min
    /// and max for the duration of Setup. Postfix writes the original values back, so the instance
    /// keeps its own counts afterwards.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "Setup")]
    internal static class YagluthMeteorSpawnAbilitySetupPatch
    {
        private static readonly FieldInfo s_minToSpawnField =
            AccessTools.Field(typeof(SpawnAbility), "m_minToSpawn");
        private static readonly FieldInfo s_maxToSpawnField =
            AccessTools.Field(typeof(SpawnAbility), "m_maxToSpawn");

        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            SpawnAbility, object> OurSpawners =
            new System.Runtime.CompilerServices.ConditionalWeakTable<SpawnAbility, object>();

        internal sealed class State
        {
            public int OrigMin;
            public int OrigMax;
        }

        [HarmonyPrefix]
        public static void Prefix(SpawnAbility __instance, Character owner, out State __state)
        {
            __state = null;
            if (owner == null)
                return;
            if (!YagluthMeteorBurstPatch.IsFiringMeteorBurst(owner))
                return;

            // ConditionalWeakTable.Add throws on a key that is already present, so any old entry
            // is removed first. The table holds spawners weakly.
            OurSpawners.Remove(__instance);
            OurSpawners.Add(__instance, null);

            if (s_minToSpawnField == null || s_maxToSpawnField == null)
                return;
            // The "?? 1" only applies when reflection returns null.
            int origMin = (int)(s_minToSpawnField.GetValue(__instance) ?? 1);
            int origMax = (int)(s_maxToSpawnField.GetValue(__instance) ?? 1);
            float multiplier = Mathf.Max(0.01f, YagluthConfig.MeteorCountMultiplier.Value);
            int multMin = Mathf.Max(1, Mathf.RoundToInt(origMin * multiplier));
            // Max is kept at least min+1. Example: 3..5 with x2 gives 6..10. With x0.2, 0.6 rounds
            // to 1 and 1.0 to 1, so the result is 1..2. State is recorded even when nothing
            // changed, so Postfix may write back the same values.
            int multMax = Mathf.Max(multMin + 1, Mathf.RoundToInt(origMax * multiplier));
            __state = new State { OrigMin = origMin, OrigMax = origMax };
            if (multMin != origMin || multMax != origMax)
            {
                s_minToSpawnField.SetValue(__instance, multMin);
                s_maxToSpawnField.SetValue(__instance, multMax);
                Plugin.Log.LogInfo(
                    $"[GoblinKing:운석] 수량 배율 적용 — {origMin}~{origMax} → {multMin}~{multMax} " +
                    $"(x{multiplier})");
            }
        }

        [HarmonyPostfix]
        public static void Postfix(SpawnAbility __instance, State __state)
        {
            if (__state == null)
                return;
            s_minToSpawnField?.SetValue(__instance, __state.OrigMin);
            s_maxToSpawnField?.SetValue(__instance, __state.OrigMax);
        }
    }

    /// <summary>
    /// Prefix arms the flag only for a spawner registered by the Setup patch, and Postfix disarms
    /// it when the call ends. ConsumeArmed therefore returns true at most once, and only while
    /// SetupProjectile is running for such a spawner.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "SetupProjectile")]
    internal static class YagluthMeteorSetupProjectilePatch
    {
        private static bool s_armed;

        public static bool ConsumeArmed()
        {
            if (!s_armed)
                return false;
            s_armed = false;
            return true;
        }

        [HarmonyPrefix]
        public static void Prefix(SpawnAbility __instance)
        {
            if (YagluthMeteorSpawnAbilitySetupPatch.OurSpawners.TryGetValue(__instance, out _))
                s_armed = true;
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            s_armed = false;
        }
    }
}
