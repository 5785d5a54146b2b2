/*
 * When a Bonemass owned by this client falls to the configured health percentage, a postfix on
 * Character.RPC_Damage marks it as split and starts a coroutine that places five tinted
 * MiniBonemass variants in a 5 m ring around it, one every 0.1 s. Each mini is aimed at the
 * nearest living player. MiniBonemassKillTracker is told to expect five, and every mini that fails
 * to spawn is taken back out through OnMiniDied. Diagnostic helpers log each mini's ownership,
 * weapon, stats, nameplate, HUD registration and particle colours. A second postfix on
 * Character.OnDeath resets the tracker when an unmarked Bonemass dies, then two frames later
 * destroys every living mini in the scene.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BonemassSplitTriggerPatch
    {
        private static readonly MethodInfo s_showHudMethod = AccessTools.Method(typeof(EnemyHud), "ShowHud"); // 첫 번째로 발견된 ShowHud

        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!BonemassConfig.SplitEnabled.Value) return;
            if (!__instance.IsOwner()) return; // 보스 소유 클라이언트 1곳에서만 — 없으면 멀티에서 중복 소환됨
            // A killing blow also reaches this postfix, so dead or zero-health bosses are filtered
            // out and never split on death.
            if (__instance.IsDead() || __instance.GetHealth() <= 0f) return;
            if (Utils.GetPrefabName(__instance.gameObject) != "Bonemass") return;
            if (BonemassSplitState.HasTriggered(__instance)) return;

            float maxHp = __instance.GetMaxHealth();
            if (maxHp <= 0f) return;
            // Worked example: 2000 of 5000 HP gives 40%. With a threshold of 50 the split fires;
            // at 2600 HP (52%) it returns.
            float hpPct = (__instance.GetHealth() / maxHp) * 100f;
            if (hpPct > BonemassConfig.SplitHealthThreshold.Value) return;

            // The mark is set before the coroutine starts, so it is already in place when later
            // damage calls reach the HasTriggered check.
            BonemassSplitState.SetTriggered(__instance);
            // SpawnAllVariants places the same number of minis, and every failed spawn there
            // subtracts one again.
            MiniBonemassKillTracker.OnSplitFired(__instance, MiniBonemassVariants.Count);
            ZNetView bossView = __instance.GetComponent<ZNetView>();
            if (bossView != null && bossView.IsValid())
            {
                long bossOwner = bossView.GetZDO().GetOwner();
                Plugin.Log.LogInfo($"[Bonemass:분열:진단] 트리거 본매스 owner={bossOwner} " +
                    $"(로컬 UID={ZNet.GetUID()}, IsOwner={__instance.IsOwner()})");
            }
            else
            {
                Plugin.Log.LogWarning($"[Bonemass:분열:진단] 트리거 본매스의 ZNetView가 없거나 유효하지 않음");
            }
            Plugin.Log.LogInfo($"[Bonemass:분열] HP {hpPct:F1}% → " + "5색 MiniBonemass 소환 발동!");

            // Spawning runs on the plugin's coroutine host, not inside the damage RPC, so the
            // minis appear over the following frames.
            Plugin.Instance.StartCoroutine(SpawnAllVariants(__instance));
        }

        // ── 5색 미니 본매스 순차 소환 코루틴 ────
        private static System.Collections.IEnumerator SpawnAllVariants(Character boss)
        {
            // Without a scene there are no prefabs to look up, so the coroutine ends before
            // spawning anything and before any OnMiniDied correction.
            if (ZNetScene.instance == null) yield break;

            // The centre is captured once, so the ring stays where the boss stood when the split
            // fired even if it moves during the spawn delays.
            Vector3 centerPos = boss.transform.position;

            // 72° 간격으로 5방향 원형 배치 (반경 5m)
            int count = MiniBonemassVariants.Count;
            for (int i = 0; i < count; i++)
            {
                if (boss == null || boss.IsDead()) yield break; // 소환 도중 본매스가 죽을 수 있어 매 반복 확인

                string prefabName = MiniBonemassVariants.Names[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogError($"[Bonemass:분열] '{prefabName}' 프리팹 없음 — MonsterDB 등록 여부 확인");
                    MiniBonemassKillTracker.OnMiniDied(); // 이 미니를 못 만들었으므로 기대 총량에서 미리 뺌
                    continue;
                }

                // The angle steps by 72°. For i = 2 it is 144°, giving an offset of about
                // (5·sin144°, 0.5, 5·cos144°) = (2.94, 0.5, −4.05).
                float angleDeg = (360f / count) * i;
                float angleRad = angleDeg * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Sin(angleRad) * 5f, 0.5f, Mathf.Cos(angleRad) * 5f);
                Vector3 spawnPos = centerPos + offset;

                if (ZoneSystem.instance != null)
                {
                    // The ground height is used only when it is above float.MinValue. Otherwise
                    // the spawn keeps the centre height plus 0.5 m.
                    ZoneSystem.instance.GetSolidHeight(spawnPos, out float ground, 1000);
                    if (ground > float.MinValue) spawnPos.y = ground + 0.5f;
                }

                GameObject mini = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                if (mini == null)
                {
                    MiniBonemassKillTracker.OnMiniDied(); // 카운트 맞추기 위해 기대 총량에서 뺌
                    continue;
                }

                // The instance is activated before its components are configured below.
                mini.SetActive(true);

                // 미니에 부모 본매스 ZDOID 기록
                ZNetView miniViewForBm = mini.GetComponent<ZNetView>();
                // The parent ZDOID is written only when the mini has a ZDO. A mini without one
                // gets no parent link.
                ZDO miniZdo = miniViewForBm?.GetZDO();
                if (miniZdo != null)
                {
                    miniZdo.Set(BonemassSplitState.K_ParentZdoid, boss.GetZDOID());
                }

                // Names and Colors are indexed together by i, so both must hold at least five
                // entries. Every particle system, inactive ones included, gets the variant RGB
                // with the faint alpha the template was given as its start colour.
                Color c = MiniBonemassVariants.Colors[i];
                foreach (var ps in mini.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(c.r, c.g, c.b, main.startColor.color.a));
                }

                // 애니메이션 속도: ZSyncAnimation.SetSpeed()로 직접 설정
                var miniAnim = mini.GetComponent<ZSyncAnimation>();
                if (miniAnim != null)
                {
                    miniAnim.SetSpeed(BonemassConfig.MiniAnimationSpeedMult.Value);
                }

                // ShowHud is called through reflection with the mini and false. Invoke wraps the
                // callee's exceptions in TargetInvocationException, so the log includes the inner
                // exception as well. A failure only warns and the loop continues.
                if (EnemyHud.instance != null && s_showHudMethod != null)
                {
                    var miniChar = mini.GetComponent<Character>();
                    if (miniChar != null)
                    {
                        try
                        {
                            s_showHudMethod.Invoke(EnemyHud.instance, new object[] { miniChar, false });
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning($"[Bonemass:분열:진단] {prefabName} → EnemyHud.ShowHud 강제 호출 실패 — " +
                                $"{ex.GetType().Name}: {ex.Message} (내부: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message})");
                        }
                    }
                }

                LogSpawnOwnership(mini, prefabName);
                // The weapon check runs as its own coroutine one second later, so it does not
                // delay the remaining spawns.
                Plugin.Instance.StartCoroutine(LogWeaponEquipStatus(mini, prefabName));

                // 즉시 타겟 설정 — AI 첫 번째 Tick 전부터 쫓아오게 함
                SetMiniTarget(mini, spawnPos);

                Plugin.Log.LogInfo($"[Bonemass:분열] {prefabName} 소환 ({i + 1}/{count})");

                // The 0.1 s wait separates spawns, so all five are placed about 0.4 s after the
                // first one.
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// The target is the living player nearest to the spawn point. The comparison is strict, so
        /// on a tie the earlier player in GetAllPlayers wins. With no living players, or without
        /// SetTarget or MonsterAI, the mini keeps its own AI targeting.
        /// </summary>
        private static void SetMiniTarget(GameObject mini, Vector3 spawnPos)
        {
            if (s_setTargetMethod == null) return;
            var ai = mini.GetComponent<MonsterAI>();
            if (ai == null) return;

            Player closest = null;
            float closestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(spawnPos, p.transform.position);
                if (d < closestDist) { closestDist = d; closest = p; }
            }
            if (closest != null)
            {
                s_setTargetMethod.Invoke(ai, new object[] { closest });
                Plugin.Log.LogDebug($"[Bonemass:분열] {mini.name} → 타겟: {closest.GetPlayerName()} ({closestDist:F1}m)");
            }
        }

        private static void LogSpawnOwnership(GameObject mini, string miniName)
        {
            long localUid = ZNet.GetUID();
            ZNetView miniView = mini.GetComponent<ZNetView>();
            if (miniView == null)
            {
                Plugin.Log.LogWarning($"[Bonemass:분열:진단] {miniName} → ZNetView 컴포넌트 없음 (로컬 UID={localUid})");
                return;
            }
            if (!miniView.IsValid())
            {
                Plugin.Log.LogWarning($"[Bonemass:분열:진단] {miniName} → ZNetView 존재하나 IsValid()=false (로컬 UID={localUid})");
                return;
            }
            ZDO zdo = miniView.GetZDO();
            bool zdoValid = zdo != null && zdo.IsValid();
            // An owner of −1 in the log means the ZDO was missing or invalid, not a real owner ID.
            long owner = zdoValid ? zdo.GetOwner() : -1;
            Plugin.Log.LogInfo($"[Bonemass:분열:진단] {miniName} → ZNetView 유효, ZDO valid={zdoValid}, " +
                $"owner={owner}, 로컬 UID={localUid}, IsOwner={miniView.IsOwner()}");
        }

        /// <summary>
        /// This static flag is shared by all minis and all splits, so the punch-item lookup is
        /// logged at most once per process.
        /// </summary>
        private static bool s_punchItemLogged = false;

        private static System.Collections.IEnumerator LogWeaponEquipStatus(GameObject mini, string miniName)
        {
            // Unity's overloaded null check makes a mini that was destroyed during the one-second
            // wait compare equal to null.
            yield return new WaitForSeconds(1f);
            if (mini == null)
            {
                Plugin.Log.LogWarning($"[Bonemass:분열:진단] {miniName} → 무기 확인 시점에 이미 파괴됨");
                yield break;
            }
            var humanoid = mini.GetComponent<Humanoid>();
            var weapon = humanoid?.GetCurrentWeapon();
            Plugin.Log.LogInfo($"[Bonemass:분열:진단] {miniName} → 장착 무기: " +
                $"{(weapon != null ? weapon.m_shared.m_name : "없음(EquipBestWeapon 실패 가능성)")} " +
                $"(확인 시각 t={Time.time:F1}s — [MonsterDB] ObjectDB 등록 완료 로그의 t값과 " +
                $"비교해 등록이 스폰보다 먼저였는지 확인)");

            // An empty default-item list prints as "[]" and a missing Humanoid prints as "null". A
            // null slot in the list prints as "null" inside the brackets.
            string defaults = humanoid?.m_defaultItems == null ? "null"
                : string.Join(", ", System.Linq.Enumerable.Select(humanoid.m_defaultItems, go => go != null ? go.name : "null"));
            Plugin.Log.LogInfo($"[Bonemass:분열:진단] {miniName} → m_defaultItems = [{defaults}]");

            if (!s_punchItemLogged)
            {
                s_punchItemLogged = true;
                GameObject punchFromScene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MiniBonemass_punch") : null;
                if (punchFromScene == null)
                {
                    Plugin.Log.LogWarning("[Bonemass:분열:진단] MiniBonemass_punch → ZNetScene.GetPrefab 조회 실패(프리팹 자체가 없음)");
                }
                else
                {
                    var drop = punchFromScene.GetComponent<ItemDrop>();
                    if (drop == null)
                    {
                        Plugin.Log.LogWarning("[Bonemass:분열:진단] MiniBonemass_punch → ItemDrop 컴포넌트 없음");
                    }
                    else
                    {
                        var attack = drop.m_itemData?.m_shared?.m_attack;
                        Plugin.Log.LogInfo("[Bonemass:분열:진단] MiniBonemass_punch → ItemDrop 있음, " +
                            $"m_dropPrefab={(drop.m_itemData?.m_dropPrefab == null ? "null" : drop.m_itemData.m_dropPrefab.name)}, " +
                            $"m_attack={(attack == null ? "null" : $"있음(attackType={attack.m_attackType})")}");
                    }
                    // The ObjectDB lookup is compared by reference with the ZNetScene prefab, to
                    // show whether both registries hold the same object.
                    GameObject punchFromDB = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MiniBonemass_punch") : null;
                    Plugin.Log.LogInfo("[Bonemass:분열:진단] ObjectDB.GetItemPrefab(\"MiniBonemass_punch\") → " +
                        (punchFromDB == null ? "조회 실패(미등록)" : $"조회 성공({punchFromDB.name}, 동일객체={ReferenceEquals(punchFromDB, punchFromScene)})"));
                }
            }

            var character = mini.GetComponent<Character>();
            if (character != null)
            {
                Plugin.Log.LogInfo($"[Bonemass:분열:진단] {miniName} → 스탯 확인 — " +
                    $"runSpeed={character.m_runSpeed:F2} walkSpeed={character.m_walkSpeed:F2} " +
                    $"swimSpeed={character.m_swimSpeed:F2} acceleration={character.m_acceleration:F2} " +
                    $"health={character.m_health:F0}");
            }

            if (character != null)
            {
                Plugin.Log.LogInfo($"[Bonemass:분열:진단] {miniName} → 이름표 확인 — " +
                    $"m_name=\"{character.m_name}\" GetHoverName()=\"{character.GetHoverName()}\"");
            }

            if (character != null && EnemyHud.instance != null)
            {
                bool inHudsDict = false;
                // m_huds is read through reflection as a non-generic dictionary. If the field is
                // missing or has another type, the mini is reported as not registered.
                var hudsDict = s_hudsField?.GetValue(EnemyHud.instance) as System.Collections.IDictionary;
                if (hudsDict != null) inHudsDict = hudsDict.Contains(character);
                float distToPlayer = Player.m_localPlayer != null
                    ? Vector3.Distance(character.transform.position, Player.m_localPlayer.transform.position)
                    : -1f;
                // A mini without a BaseAI is reported as not alerted.
                bool isAlertedNow = character.GetComponent<BaseAI>()?.IsAlerted() ?? false;
                Plugin.Log.LogInfo($"[Bonemass:분열:진단] {miniName} → EnemyHud 등록상태 — " +
                    $"m_boss={character.m_boss} dontHideBossHud={character.m_dontHideBossHud} " +
                    $"IsAlerted={isAlertedNow} 로컬플레이어와거리={distToPlayer:F1}m " +
                    $"m_huds에등록됨={inHudsDict}");
            }

            // This reads back the start colours set during spawning, so any alpha change made
            // since then shows up here.
            foreach (ParticleSystem ps in mini.GetComponentsInChildren<ParticleSystem>(true))
            {
                Color pc = ps.main.startColor.color;
                Plugin.Log.LogInfo($"[Bonemass:분열:진단] {miniName} → 파티클 '{ps.gameObject.name}' " +
                    $"startColor={pc} (alpha={pc.a:F3})");
            }
        }

        /// <summary>
        /// This field initializer runs with the class's other static initializers before the first
        /// patch call, so it is set before LogWeaponEquipStatus can use it.
        /// </summary>
        private static readonly FieldInfo s_hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");

        /// <summary>
        /// The lookup is limited to the SetTarget(Character) overload. If none exists, the value is
        /// null and SetMiniTarget returns without targeting.
        /// </summary>
        private static readonly MethodInfo s_setTargetMethod =
            AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
    }

    /// <summary>
    /// Cleanup runs after Character.OnDeath for every character, but only a Bonemass prefab goes on
    /// past the first check.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BonemassSplitDeathCleanupPatch
    {
        /// <summary>
        /// Keys are GameObject instance IDs. Each mark covers one death only, because the postfix
        /// removes the ID when it is used.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> s_bossBlockedIds = new System.Collections.Generic.HashSet<int>();

        /// <summary>BossBlockPatch가 호출해 이 인스턴스를 마킹함. OnDeath 패치는 마킹된 인스턴스의 정리를 건너뜀.</summary>
        public static void MarkBossBlocked(int goId) => s_bossBlockedIds.Add(goId);

        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "Bonemass") return;
            // Remove both tests for the mark and clears it, so a marked boss skips tracker reset
            // and despawn exactly once.
            if (s_bossBlockedIds.Remove(__instance.gameObject.GetInstanceID())) return;
            MiniBonemassKillTracker.Reset(__instance);
            Plugin.Log.LogInfo("[Bonemass:분열] 원본 본매스 사망 → 처치 트래커 초기화 (분열 발동 기록은 유지)");
            // The despawn is deferred to a coroutine and does not run inside OnDeath.
            Plugin.Instance.StartCoroutine(DespawnAfterFrames());
        }

        private static System.Collections.IEnumerator DespawnAfterFrames()
        {
            // Each yield of null resumes on the next frame, so the despawn happens two frames
            // after the death.
            yield return null;
            yield return null;
            DespawnAllMinis();
        }

        private static void DespawnAllMinis()
        {
            if (ZNetScene.instance == null) return;
            int despawned = 0;
            // The loop walks a snapshot of the character list, so destroying characters cannot
            // disturb the enumeration.
            foreach (Character c in new System.Collections.Generic.List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                string pn = Utils.GetPrefabName(c.gameObject);
                // Every living mini is matched by prefab name alone, so minis from any Bonemass
                // are removed, not only this boss's children.
                if (!MiniBonemassVariants.IsMini(pn)) continue;
                ZNetScene.instance.Destroy(c.gameObject);
                despawned++;
            }
            if (despawned > 0) Plugin.Log.LogInfo($"[Bonemass:분열] MiniBonemass {despawned}마리 제거 (원본 사망)");
        }
    }
}
