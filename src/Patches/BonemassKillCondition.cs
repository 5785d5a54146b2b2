/*
 * The kill condition of a split Bonemass. BonemassSplitState keeps the once-per-boss split mark in
 * the boss's ZDO and removes minis whose parent is gone. MiniBonemassKillTracker counts the minis
 * each split boss still waits for: five at the split, one less for each mini that could not spawn
 * or has died. While that count is above zero and minis of the split still live or are still to
 * come, BossBlockPatch stops Bonemass's death and leaves it at 1 health. Minis are to be killed from
 * red to blue; a kill out of order heals the boss. A mini takes damage only from players, and one
 * that strays past the leash is put back beside its boss.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    public static class BonemassSplitState
    {
        private const string K_SplitFired = "bossadd_bm_split_fired";
        internal const string K_ParentZdoid = "bossadd_bm_parent_zdoid";

        /// <summary>Bosses with no ZDO fall back to their instance ID for this session.</summary>
        private static readonly HashSet<int> s_firedWithoutZdo = new HashSet<int>();

        public static bool HasTriggered(Character boss)
        {
            ZDO zdo = boss.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null ? zdo.GetBool(K_SplitFired, false) : s_firedWithoutZdo.Contains(boss.gameObject.GetInstanceID());
        }

        public static void SetTriggered(Character boss)
        {
            ZDO zdo = boss.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                s_firedWithoutZdo.Add(boss.gameObject.GetInstanceID());
                return;
            }
            // Sent at once, so a new owner after a handover does not split the boss again.
            zdo.Set(K_SplitFired, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        /// <summary>The ZDOID of the Bonemass a mini was split from; None for a mini that never was.</summary>
        internal static ZDOID ParentId(Character mini) =>
            mini.GetComponent<ZNetView>()?.GetZDO()?.GetZDOID(K_ParentZdoid) ?? ZDOID.None;

        /// <summary>Returns that Bonemass, or null when it is gone.</summary>
        internal static Character ResolveParent(ZDOID parentId)
        {
            if (parentId.IsNone() || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(parentId);
            return go != null ? go.GetComponent<Character>() : null;
        }

        /// <summary>The living minis split from that Bonemass, whoever owns them.</summary>
        internal static List<Character> LivingMinis(ZDOID parentId) => LivingMinis(c => ParentId(c) == parentId);

        internal static List<Character> OwnedLivingMinis() => LivingMinis(c => c.IsOwner());

        private static List<Character> LivingMinis(System.Predicate<Character> keep)
        {
            var minis = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !MiniBonemassVariants.IsMini(Utils.GetPrefabName(c.gameObject))) continue;
                if (keep(c)) minis.Add(c);
            }
            return minis;
        }

        /// <summary>
        /// A mini that was split from a Bonemass which no longer exists or is dead is removed. A
        /// mini with no parent link was never part of a split and is left alone.
        /// </summary>
        public static void TickOrphanCheck()
        {
            if (ZNetScene.instance == null) return;
            foreach (Character mini in OwnedLivingMinis())
            {
                ZDOID parentId = ParentId(mini);
                if (parentId.IsNone()) continue;
                Character parent = ResolveParent(parentId);
                if (parent != null && !parent.IsDead()) continue;
                Plugin.Log.LogInfo($"[Bonemass:분열] 부모 본매스가 없는 고아 미니 '{mini.name}' 제거");
                ZNetScene.instance.Destroy(mini.gameObject);
            }
        }
    }

    public static class MiniBonemassKillTracker
    {
        /// <summary>Minis each split boss still waits for, by the boss's ZDOID.</summary>
        private static readonly Dictionary<ZDOID, int> s_remaining = new Dictionary<ZDOID, int>();
        // OnMiniDied carries no boss; a failed spawn always belongs to the split running now.
        private static ZDOID s_lastSplitBoss = ZDOID.None;
        private static float s_lastSplitTime;
        /// <summary>SpawnAllVariants places one mini every 0.1 s, so the fifth comes 0.4 s after the split.</summary>
        private const float SpawnSpan = 0.5f;

        public static void OnSplitFired(Character boss, int expected)
        {
            s_lastSplitBoss = boss.GetZDOID();
            s_lastSplitTime = Time.time;
            s_remaining[s_lastSplitBoss] = expected;
        }

        public static void OnMiniDied() => CountOut(s_lastSplitBoss);

        internal static void CountOut(ZDOID bossId)
        {
            if (!s_remaining.TryGetValue(bossId, out int left)) return;
            left = Mathf.Max(0, left - 1);
            s_remaining[bossId] = left;
            if (left == 0) Plugin.Log.LogInfo("[Bonemass:처치조건] 미니 전부 처치 — 본매스 처치 가능");
        }

        /// <summary>The boss's split is still placing its minis.</summary>
        internal static bool StillSpawning(Character boss) => boss.GetZDOID() == s_lastSplitBoss && Time.time - s_lastSplitTime < SpawnSpan;

        internal static int Remaining(Character boss) => s_remaining.TryGetValue(boss.GetZDOID(), out int left) ? left : 0;

        public static void Reset(Character boss)
        {
            s_remaining.Remove(boss.GetZDOID());
            if (s_lastSplitBoss == boss.GetZDOID()) s_lastSplitBoss = ZDOID.None;
        }
    }

    public static class BonemassMiniLeashHandler
    {
        /// <summary>Beside the boss, not inside it: the mini comes back to this distance on its side.</summary>
        private const float ReturnDistance = 5f;

        public static void Tick()
        {
            float leash = BonemassConfig.MiniLeashDistance.Value;
            foreach (Character mini in BonemassSplitState.OwnedLivingMinis())
            {
                Character parent = BonemassSplitState.ResolveParent(BonemassSplitState.ParentId(mini));
                if (parent == null || parent.IsDead()) continue;
                Vector3 away = mini.transform.position - parent.transform.position;
                float distance = away.magnitude;
                if (distance <= leash) continue;
                away.y = 0f;
                Vector3 pos = parent.transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * ReturnDistance;
                mini.transform.position = pos;
                Plugin.Log.LogInfo($"[Bonemass:처치조건] 미니 '{mini.name}' 부모와 {distance:F1}m 이탈(한계 {leash:F0}m) → 본매스 옆으로 복귀");
            }
        }
    }

    /// <summary>
    /// Bonemass cannot die while minis of its split live or are still to come: the death is skipped,
    /// marked for BonemassSplitDeathCleanupPatch, and the boss keeps 1 health.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BossBlockPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            if (!BonemassConfig.KillConditionEnabled.Value) return true;
            if (Utils.GetPrefabName(__instance.gameObject) != "Bonemass") return true;
            int left = MiniBonemassKillTracker.Remaining(__instance);
            if (left <= 0) return true;
            // A mini that went without dying (its zone unloaded, another Bonemass's death cleanup)
            // is never counted out, so once the split has placed its minis only the living ones count.
            if (!MiniBonemassKillTracker.StillSpawning(__instance)) left = BonemassSplitState.LivingMinis(__instance.GetZDOID()).Count;
            if (left == 0) return true;
            BonemassSplitDeathCleanupPatch.MarkBossBlocked(__instance.gameObject.GetInstanceID());
            __instance.SetHealth(1f);
            Plugin.Log.LogInfo($"[Bonemass:처치조건] 미니 {left}마리 생존 — 본매스 사망 차단(체력 1)");
            return false;
        }
    }

    /// <summary>A mini's death counts it out and checks the red-to-blue order.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class MiniBonemassDeathPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!__instance.IsOwner()) return;
            int index = MiniBonemassVariants.IndexOf(Utils.GetPrefabName(__instance.gameObject));
            if (index < 0) return;
            ZDOID bossId = BonemassSplitState.ParentId(__instance);
            if (bossId.IsNone()) return;
            Character boss = BonemassSplitState.ResolveParent(bossId);

            if (BonemassConfig.KillOrderEnabled.Value && boss != null && !boss.IsDead())
            {
                int earlier = LowestLivingIndex(bossId, __instance);
                if (earlier >= 0 && earlier < index)
                {
                    float heal = boss.GetMaxHealth() * BonemassConfig.WrongOrderHealPercent.Value / 100f;
                    if (heal > 0f)
                    {
                        boss.Heal(heal, false);
                        ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
                    }
                    Plugin.Log.LogInfo($"[Bonemass:처치조건] 순서 위반 — {MiniBonemassVariants.KoreanNames[index]} 처치, " +
                        $"{MiniBonemassVariants.KoreanNames[earlier]} 생존 → 본매스 {heal:F0} 회복({BonemassConfig.WrongOrderHealPercent.Value:F0}%)");
                }
            }
            MiniBonemassKillTracker.CountOut(bossId);
        }

        private static int LowestLivingIndex(ZDOID bossId, Character except)
        {
            int lowest = -1;
            foreach (Character c in BonemassSplitState.LivingMinis(bossId))
            {
                if (c == except) continue;
                int i = MiniBonemassVariants.IndexOf(Utils.GetPrefabName(c.gameObject));
                if (lowest < 0 || i < lowest) lowest = i;
            }
            return lowest;
        }
    }

    /// <summary>Only players decide the order: a mini ignores Bonemass's attacks and other minis.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class MiniBonemassInvulnerablePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, HitData hit)
        {
            if (!BonemassConfig.MiniInvulnerableEnabled.Value) return true;
            if (!MiniBonemassVariants.IsMini(Utils.GetPrefabName(__instance.gameObject))) return true;
            Character attacker = hit.GetAttacker();
            return attacker != null && attacker.IsPlayer();
        }
    }
}
