/*
 * Starts Yagluth's head pattern and keeps its state. When the forced taunt succeeds on an owned
 * GoblinKing, four heads are spawned around it, each with its own colour index and one of them
 * holding the right answer. Everything the other clients read (which characters are heads, their
 * boss, colours, the phase, the wrong-answer history and the message counters) lives in ZDOs.
 * The wrong and right outcomes are raised as events, so the penalty and the stun run through
 * their own handlers. The decorator dresses each head once, and YagluthHeadColors turns the fixed
 * hex colours into the palette at the configured brightness.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>Inactive is the default, so a boss with no phase key has no pattern running.</summary>
    public enum YagluthHeadPatternPhase
    {
        Inactive = 0,
        Active = 1,
        Resolved = 2,
    }

    /// <summary>
    /// 머리 패턴 상태 — 모든 값은 ZDO에 저장되어 비소유 클라이언트도 같은 값을 읽는다.
    /// </summary>
    public static class YagluthHeadState
    {
        private const string K_IsHead = "bossadd_yagluth_head";
        private const string K_HeadBoss = "bossadd_yagluth_head_boss";
        private const string K_HeadColor = "bossadd_yagluth_head_color";
        private const string K_HeadCorrect = "bossadd_yagluth_head_correct";
        private const string K_HeadResolved = "bossadd_yagluth_head_resolved";
        private const string K_Phase = "bossadd_yagluth_head_phase";
        private const string K_CorrectColor = "bossadd_yagluth_head_correctcolor";
        private const string K_Wrong = "bossadd_yagluth_head_wrong";
        private const string K_WrongSeq = "bossadd_yagluth_head_msg_wrong";
        private const string K_CorrectSeq = "bossadd_yagluth_head_msg_correct";
        private const string K_CorrectNoStunSeq = "bossadd_yagluth_head_msg_correctnostun";
        private const string K_TimeoutSeq = "bossadd_yagluth_head_msg_timeout";

        private static ZDO Zdo(Character c)
        {
            if (c == null) return null;
            ZNetView view = c.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        // Called for every Rigidbody velocity write, so it stays a single ZDO read.
        public static bool IsHead(Character c) => Zdo(c)?.GetBool(K_IsHead, false) ?? false;

        internal static void MarkHead(Character head, Character boss, int colorIndex, bool correct)
        {
            ZDO zdo = Zdo(head);
            if (zdo == null) return;
            zdo.Set(K_IsHead, true);
            zdo.Set(K_HeadBoss, boss.GetZDOID());
            zdo.Set(K_HeadColor, colorIndex);
            zdo.Set(K_HeadCorrect, correct);
        }

        public static Character ResolveBoss(Character head)
        {
            ZDO zdo = Zdo(head);
            if (zdo == null || ZNetScene.instance == null) return null;
            ZDOID bossId = zdo.GetZDOID(K_HeadBoss);
            if (bossId.IsNone()) return null;
            GameObject go = ZNetScene.instance.FindInstance(bossId);
            return go != null ? go.GetComponent<Character>() : null;
        }

        public static List<Character> GetLivingHeads(Character boss)
        {
            var heads = new List<Character>();
            if (boss == null) return heads;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !IsHead(c)) continue;
                if (ResolveBoss(c) == boss) heads.Add(c);
            }
            return heads;
        }

        public static int GetHeadColorIndex(Character head) => Zdo(head)?.GetInt(K_HeadColor, -1) ?? -1;
        public static bool IsHeadCorrect(Character head) => Zdo(head)?.GetBool(K_HeadCorrect, false) ?? false;
        public static bool IsHeadResolved(Character head) => Zdo(head)?.GetBool(K_HeadResolved, false) ?? false;
        public static void MarkHeadResolved(Character head) => Zdo(head)?.Set(K_HeadResolved, true);

        public static YagluthHeadPatternPhase GetPhase(Character boss) => (YagluthHeadPatternPhase)(Zdo(boss)?.GetInt(K_Phase, 0) ?? 0);
        public static void SetPhase(Character boss, YagluthHeadPatternPhase phase) => Zdo(boss)?.Set(K_Phase, (int)phase);

        public static int GetCorrectColor(Character boss) => Zdo(boss)?.GetInt(K_CorrectColor, -1) ?? -1;
        internal static void SetCorrectColor(Character boss, int colorIndex) => Zdo(boss)?.Set(K_CorrectColor, colorIndex);

        public static bool GetWrongOccurred(Character boss) => Zdo(boss)?.GetBool(K_Wrong, false) ?? false;
        public static void SetWrongOccurred(Character boss, bool value) => Zdo(boss)?.Set(K_Wrong, value);

        // Each counter only grows; every client shows a message when the value it last saw changes.
        private static void Bump(Character boss, string key)
        {
            ZDO zdo = Zdo(boss);
            if (zdo != null) zdo.Set(key, zdo.GetInt(key, 0) + 1);
        }

        public static void BumpWrongMsgSeq(Character boss) => Bump(boss, K_WrongSeq);
        public static void BumpCorrectMsgSeq(Character boss) => Bump(boss, K_CorrectSeq);
        public static void BumpCorrectNoStunMsgSeq(Character boss) => Bump(boss, K_CorrectNoStunSeq);
        public static void BumpTimeoutMsgSeq(Character boss) => Bump(boss, K_TimeoutSeq);
        public static int GetWrongMsgSeq(Character boss) => Zdo(boss)?.GetInt(K_WrongSeq, 0) ?? 0;
        public static int GetCorrectMsgSeq(Character boss) => Zdo(boss)?.GetInt(K_CorrectSeq, 0) ?? 0;
        public static int GetCorrectNoStunMsgSeq(Character boss) => Zdo(boss)?.GetInt(K_CorrectNoStunSeq, 0) ?? 0;
        public static int GetTimeoutMsgSeq(Character boss) => Zdo(boss)?.GetInt(K_TimeoutSeq, 0) ?? 0;
    }

    /// <summary>
    /// 강제 포효 확정 → 머리 4개 소환(패턴 시작), 오답/정답 결과를 각 처리기로 전달.
    /// </summary>
    public static class YagluthHeadPatternHandler
    {
        internal const int HeadCount = 4;
        private static bool s_initialized;
        private static readonly FieldInfo s_projectileVelField = AccessTools.Field(typeof(Attack), "m_projectileVel");
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static event Action<Character, Character, int> OnWrongResolved;
        public static event Action<Character> OnCorrectResolved;

        public static void Init()
        {
            // Plugin.Awake may run again after a reload; a second subscription would start the
            // pattern twice.
            if (s_initialized) return;
            s_initialized = true;
            YagluthForcedTauntClone.OnForcedTauntTriggered += StartPattern;
            OnWrongResolved += YagluthHeadWrongEffectHandler.Apply;
            OnCorrectResolved += YagluthHeadStunHandler.Apply;
            Plugin.Log.LogInfo("[GoblinKing:머리패턴] 강제 포효 구독 및 정답/오답 처리기 연결 완료.");
        }

        public static void RaiseWrongResolved(Character boss, Character head, int colorIdx) =>
            SafeEvent.Invoke(OnWrongResolved, boss, head, colorIdx, "OnWrongResolved");

        public static void RaiseCorrectResolved(Character boss) =>
            SafeEvent.Invoke(OnCorrectResolved, boss, "OnCorrectResolved");

        private static void StartPattern(Character boss)
        {
            if (boss == null || boss.IsDead() || !boss.IsOwner()) return;
            if (Utils.GetPrefabName(boss.gameObject) != "GoblinKing") return;
            if (!YagluthConfig.HeadPatternEnabled.Value) return;
            YagluthHeadPatternPhase phase = YagluthHeadState.GetPhase(boss);
            if (phase != YagluthHeadPatternPhase.Inactive)
            {
                Plugin.Log.LogInfo("[GoblinKing:머리패턴] 패턴 시작 생략 — 현재 phase=" + phase);
                return;
            }
            GameObject prefab = ZNetScene.instance?.GetPrefab(YagluthHeadFixedValues.ChassisPrefab);
            if (prefab == null)
            {
                Plugin.Log.LogError("[GoblinKing:머리패턴] '" + YagluthHeadFixedValues.ChassisPrefab + "' 프리팹 없음 — 머리 소환 불가.");
                return;
            }

            int correct = UnityEngine.Random.Range(0, HeadCount);
            float headHealth = boss.GetMaxHealth() * YagluthConfig.HeadMaxHealthRatio.Value;
            ItemDrop.ItemData beam = MakeHeadWeapon(boss);
            Vector3 center = boss.transform.position;
            for (int i = 0; i < HeadCount; i++)
            {
                // One head per quarter circle, so the four colours stand apart around the boss.
                float angle = i * (360f / HeadCount) * Mathf.Deg2Rad;
                Vector3 pos = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * YagluthHeadFixedValues.SpawnRadius;
                float ground = center.y;
                ZoneSystem.instance?.GetSolidHeight(pos, out ground, 1000);
                pos.y = ground + YagluthHeadFixedValues.HoverHeight;

                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(center - pos));
                Character head = go.GetComponent<Character>();
                if (head == null)
                {
                    Plugin.Log.LogError("[GoblinKing:머리패턴] 머리 프리팹에 Character 없음 — 제거.");
                    ZNetScene.instance.Destroy(go);
                    continue;
                }
                YagluthHeadState.MarkHead(head, boss, i, i == correct);
                head.SetMaxHealth(headHealth);
                head.SetHealth(headHealth);
                if (beam != null && head is Humanoid humanoid)
                {
                    ItemDrop.ItemData item = beam.Clone();
                    humanoid.GetInventory().AddItem(item);
                    humanoid.EquipItem(item, false);
                }
                ZDOMan.instance?.ForceSendZDO(head.GetZDOID());
            }

            YagluthHeadState.SetCorrectColor(boss, correct);
            YagluthHeadState.SetWrongOccurred(boss, false);
            YagluthHeadState.SetPhase(boss, YagluthHeadPatternPhase.Active);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            Plugin.Log.LogInfo($"[GoblinKing:머리패턴] 패턴 시작 — 머리 {HeadCount}개 소환(반경 {YagluthHeadFixedValues.SpawnRadius:F0}m), " +
                $"정답 색 인덱스={correct}, 머리 체력={headHealth:F0}");
            YagluthHeadTimeLimitHandler.Start(boss);
        }

        /// <summary>
        /// Copies the boss's beam weapon for the heads: its own SharedData and Attack, so the
        /// speed multiplier slows the heads' shots and not the boss's.
        /// </summary>
        private static ItemDrop.ItemData MakeHeadWeapon(Character boss)
        {
            if (!(boss is Humanoid humanoid)) return null;
            ItemDrop.ItemData source = null;
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                Attack attack = item?.m_shared?.m_attack;
                if (attack == null || attack.m_attackAnimation != YagluthConfig.BeamAttackAnim.Value) continue;
                source = item;
                break;
            }
            if (source == null)
            {
                Plugin.Log.LogWarning("[GoblinKing:머리패턴] 보스에서 빔 무기('" + YagluthConfig.BeamAttackAnim.Value + "')를 찾지 못함 — 머리는 발사하지 않음.");
                return null;
            }
            ItemDrop.ItemData copy = source.Clone();
            copy.m_shared = (ItemDrop.ItemData.SharedData)s_memberwiseClone.Invoke(source.m_shared, null);
            copy.m_shared.m_attack = source.m_shared.m_attack.Clone();
            if (s_projectileVelField?.GetValue(copy.m_shared.m_attack) is float vel)
                s_projectileVelField.SetValue(copy.m_shared.m_attack, vel * YagluthConfig.HeadBeamSpeedMultiplier.Value);
            return copy;
        }
    }

    /// <summary>
    /// 머리 외형 — 트로피 모델, 히트박스 축소, 남은 시간 표시. 머리마다 한 번만 적용된다.
    /// </summary>
    public static class YagluthHeadDecorator
    {
        public static void EnsureDecorated(Character head)
        {
            // The timer marker is added last, so its presence means the head is already dressed.
            if (head == null || head.GetComponent<YagluthHeadTimerMarker>() != null) return;

            Transform root = head.transform;
            GameObject model = BossVFXManager.SpawnSafe(YagluthHeadFixedValues.TrophyPrefab, root.position, root.rotation);
            if (model != null)
            {
                model.transform.SetParent(root, true);
                model.transform.localPosition = Vector3.up * YagluthConfig.HeadModelYOffset.Value;
                model.transform.localScale *= YagluthConfig.HeadModelScale.Value;
            }

            CapsuleCollider hitbox = head.GetComponent<CapsuleCollider>();
            if (hitbox != null)
            {
                hitbox.radius *= YagluthConfig.HeadHitboxScale.Value;
                hitbox.height *= YagluthConfig.HeadHitboxScale.Value;
            }

            var timer = new GameObject("YagluthHeadTimer");
            timer.transform.SetParent(root, false);
            timer.transform.localPosition = Vector3.up * (head.GetHeight() + 0.5f);
            timer.transform.localScale = Vector3.one * YagluthConfig.HeadTimerScale.Value;
            TextMesh text = timer.AddComponent<TextMesh>();
            timer.AddComponent<YagluthHeadTimerBillboard>();
            head.gameObject.AddComponent<YagluthHeadTimerMarker>().Text = text;

            // The colour hint found its glow parts before the model existed; dropping its cache
            // lets the next pass tint the model too.
            YagluthHeadColorHint.ForgetCache(head.gameObject);
        }
    }

    public static class YagluthHeadColors
    {
        private static readonly string[] s_hex =
        {
            YagluthHeadFixedValues.Color1, YagluthHeadFixedValues.Color2,
            YagluthHeadFixedValues.Color3, YagluthHeadFixedValues.Color4,
        };

        /// <summary>The four head colours with their RGB scaled by ColorBrightness (alpha stays 1).</summary>
        public static Color[] Get()
        {
            float brightness = Mathf.Clamp01(YagluthConfig.HeadColorBrightness.Value);
            var colors = new Color[s_hex.Length];
            for (int i = 0; i < s_hex.Length; i++)
            {
                ColorUtility.TryParseHtmlString(s_hex[i], out Color c);
                colors[i] = new Color(c.r * brightness, c.g * brightness, c.b * brightness, 1f);
            }
            return colors;
        }
    }
}
