/*
 * Builds five shrunken, tinted, non-boss copies of the Bonemass prefab and registers them with the
 * ZNetScene whose postfix runs here. Each copy is cloned while its source is inactive and then
 * kept under an inactive holder, so no component Awake runs on the template. Boss flags, speed,
 * health, resistances, AI interval, drops and scale are then rewritten from BonemassConfig. Its
 * weapon lists are cut to melee entries, and each entry is swapped for a cached, rescaled weapon
 * clone. The clones are queued for ObjectDB and flushed whenever an ObjectDB exists, including
 * after ObjectDB Awake or CopyOtherDB. The static caches outlive scenes, so later scenes reuse the
 * same templates and weapons.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd
{
    // ─────────────────────────────────────────────────────────────────
    // MonsterDB
    // ZNetScene.Awake의 Postfix에서 미니 본매스를 커스텀 프리팹으로 등록
    // ─────────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class MonsterDB
    {
        // 리플렉션으로 m_namedPrefabs 접근 (private 필드)
        private static readonly FieldInfo s_namedPrefabsField =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // 5종 변종 프리팹 캐시 (인덱스 → GameObject)
        private static readonly GameObject[] s_variants = new GameObject[MiniBonemassVariants.Count];

        // 본매스 공격 아이템 접근성 점검용 일회성 로그 플래그
        private static bool s_itemsLogged = false;

        // 무기/Attack 범위 리플렉션 접근
        private static readonly FieldInfo s_attackRangeField =
            AccessTools.Field(typeof(Attack), "m_attackRange");

        // 변종 템플릿을 보관하는 비활성 홀더
        internal static GameObject s_templateHolder;

        /// <summary>
        /// Lazily creates one inactive holder that survives scene loads. Children of an inactive
        /// parent are inactive in the hierarchy, so their scripts do not wake even when their own
        /// activeSelf is true.
        /// </summary>
        internal static void EnsureTemplateHolder()
        {
            // Unity's overloaded null check is also true for a destroyed holder, so a destroyed
            // holder is recreated.
            if (s_templateHolder != null)
            {
                return;
            }

            s_templateHolder = new GameObject("MiniBonemassTemplateHolder");
            s_templateHolder.SetActive(false);
            Object.DontDestroyOnLoad(s_templateHolder);
        }

        /// <summary>
        /// If the reflected field is missing or holds a different type, the as-cast yields null and
        /// no variant is registered. The loop runs over MiniBonemassVariants.Count, the size of
        /// s_variants and of MiniBonemassVariants.Names and Colors.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            // 리플렉션으로 내부 딕셔너리 접근
            var namedPrefabs = s_namedPrefabsField.GetValue(__instance)
                               as Dictionary<int, GameObject>;

            if (namedPrefabs == null)
            {
                Plugin.Log.LogError("[MonsterDB] m_namedPrefabs 접근 실패");
                return;
            }

            for (int i = 0; i < MiniBonemassVariants.Count; i++)
            {
                RegisterVariant(__instance, namedPrefabs, i);
            }
        }

        // ─── 단일 변종 등록 헬퍼 ─────────────────────────────────────
        private static void RegisterVariant(ZNetScene zns,
                                            Dictionary<int, GameObject> namedPrefabs,
                                            int idx)
        {
            // The same index selects the name and the tint from the two parallel arrays.
            string varName = MiniBonemassVariants.Names[idx];
            Color  tint    = MiniBonemassVariants.Colors[idx];

            // 이름 중복 체크
            if (zns.GetPrefab(varName) != null)
            {
                // A prefab already known under this name wins, so running the postfix twice on one
                // scene neither clones nor adds it twice.
                return;
            }

            // 이 그룹의 variant가 아직 매니저에 남아있으면 재사용하고, 없으면 새로 생성 (재시도 세션 대응)
            if (s_variants[idx] != null)
            {
                // A template built in an earlier scene is still alive through DontDestroyOnLoad,
                // so it is only re-added here. Settings are therefore read only when a template is
                // first built.
                zns.m_prefabs.Add(s_variants[idx]);
                // The key is the stable hash of the name, as for the new clone below, so that
                // GetPrefab by name finds the template.
                namedPrefabs[varName.GetStableHashCode()] = s_variants[idx];
                Plugin.Log.LogInfo($"[MonsterDB] {varName} 재등록");
                return;
            }

            // Bonemass 프리팹 가져오기
            GameObject original = zns.GetPrefab("Bonemass");
            // Without a Bonemass prefab this slot stays null, so a later scene tries again.
            if (original == null)
            {
                Plugin.Log.LogError($"[MonsterDB] Bonemass 프리팹 없음 — {varName} 등록 실패");
                return;
            }

            // The diagnostic check runs at most once per process.
            LogBonemassAttackItems(original);

            // 원본을 잠시 비활성화한 뒤 복제해 복제본의 Awake 실행을 막음
            bool originalWasActive = original.activeSelf;
            // Instantiating an inactive object gives an inactive copy, so the copy's Awake never
            // runs. The source's own active state is restored right afterward.
            original.SetActive(false);
            GameObject mini = Object.Instantiate(original);
            original.SetActive(originalWasActive);

            // 이름 설정
            mini.name = varName;
            Object.DontDestroyOnLoad(mini);

            // 비활성 홀더 아래에 두면 activeSelf=true로 바꿔도 계층상 비활성이라 Awake가 돌지 않음
            EnsureTemplateHolder();
            // With worldPositionStays false the clone keeps its local transform values under the
            // holder.
            mini.transform.SetParent(s_templateHolder.transform, false);
            // Copies made from this template start with activeSelf true, while the template itself
            // stays inactive in the hierarchy.
            mini.SetActive(true);

            // Character 컴포넌트 수정
            Character originalChar = original.GetComponent<Character>();
            Character miniChar     = mini.GetComponent<Character>();

            if (miniChar != null)
            {
                // Clearing the boss flag and the boss event name makes the copy a normal creature.
                miniChar.m_boss      = false;
                miniChar.m_bossEvent = "";
                // HP/속도 배율 적용
                miniChar.m_runSpeed  *= BonemassConfig.MiniSpeedMult.Value;
                miniChar.m_walkSpeed *= BonemassConfig.MiniSpeedMult.Value;
                miniChar.m_swimSpeed *= BonemassConfig.MiniSpeedMult.Value;
                miniChar.m_acceleration *= BonemassConfig.MiniSpeedMult.Value;
                if (originalChar != null)
                {
                    // Health is taken from the original and clamped to at least 1, so 5000 × 0.1
                    // gives 500, and a multiplier of 0 or less gives 1.
                    miniChar.m_health = Mathf.Max(originalChar.m_health * BonemassConfig.MiniHPMult.Value, 1f);
                }
            }

            // 저항값 설정 적용 ("Inherit"이면 원본 유지)
            if (miniChar != null)
            {
                // The modifiers are read into a local, edited, and assigned back as a whole. A
                // setting that is empty, Inherit or unknown keeps the Bonemass value for that
                // damage type.
                HitData.DamageModifiers mods = miniChar.m_damageModifiers;
                mods.m_blunt     = ParseModifier(BonemassConfig.MiniResistBlunt.Value, mods.m_blunt);
                mods.m_slash     = ParseModifier(BonemassConfig.MiniResistSlash.Value, mods.m_slash);
                mods.m_pierce    = ParseModifier(BonemassConfig.MiniResistPierce.Value, mods.m_pierce);
                mods.m_fire      = ParseModifier(BonemassConfig.MiniResistFire.Value, mods.m_fire);
                mods.m_frost     = ParseModifier(BonemassConfig.MiniResistFrost.Value, mods.m_frost);
                mods.m_lightning = ParseModifier(BonemassConfig.MiniResistLightning.Value, mods.m_lightning);
                mods.m_poison    = ParseModifier(BonemassConfig.MiniResistPoison.Value, mods.m_poison);
                mods.m_spirit    = ParseModifier(BonemassConfig.MiniResistSpirit.Value, mods.m_spirit);
                miniChar.m_damageModifiers = mods;
            }

            // 근접 외 공격 아이템 제거 및 전용 무기로 교체
            RemoveNonMeleeAttackItems(mini);

            // ZNetView: 비영속(저장 안 함)
            ZNetView zNetView = mini.GetComponent<ZNetView>();
            if (zNetView != null)
            {
                zNetView.m_persistent = false;
            }

            // MonsterAI: 공격 간격 배율 적용
            MonsterAI monsterAI = mini.GetComponent<MonsterAI>();
            // The same multiplier also scales each weapon clone's aiAttackInterval. Here the AI
            // minimum interval changes only when the setting is not exactly 1.
            if (monsterAI != null && BonemassConfig.MiniAttackIntervalMult.Value != 1f)
            {
                monsterAI.m_minAttackInterval *= BonemassConfig.MiniAttackIntervalMult.Value;
            }

            // CharacterDrop: 드랍 제거
            CharacterDrop drop = mini.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                // Clearing the list on the template means every copy spawned from it drops
                // nothing.
                drop.m_drops.Clear();
            }

            // 색조 적용
            MonsterDB.ApplyTint(mini, tint);

            // 최종 스케일 적용
            mini.transform.localScale = Vector3.one * 0.3f;

            // ZNetScene의 m_prefabs와 m_namedPrefabs 모두에 등록
            zns.m_prefabs.Add(mini);
            // The template goes into both the prefab list and the hash map, and is cached by index
            // for reuse in later scenes.
            namedPrefabs[varName.GetStableHashCode()] = mini;
            s_variants[idx] = mini;
        }

        // ─── 미니 전용 공격 아이템 복제 ──────────────────────────────
        // 본매스의 기본 아이템 중 근접 공격(Horizontal/Vertical)만 유지하고
        // 복제된 무기(SharedData 포함)를 만들어 사거리는 rangeMult, 공속은 intervalMult로 조정한다.
        // 원본 무기의 SharedData를 건드리지 않도록 전용 복제본이 필요하다.
        private static readonly Dictionary<GameObject, GameObject> s_weaponCloneCache
            = new Dictionary<GameObject, GameObject>();

        /// <summary>
        /// Clones are cached per source prefab. A weapon shared by both lists or by all five
        /// variants is cloned and scaled once, which matters because a second clone with the same
        /// name would be skipped by the ObjectDB name check. The multipliers of the first call are
        /// the ones kept.
        /// </summary>
        private static GameObject CreateMiniExclusiveWeapon(GameObject weaponPrefab, float rangeMult, float intervalMult)
        {
            // A null slot is passed through, so the arrays keep their null entries.
            if (weaponPrefab == null) return weaponPrefab;

            if (s_weaponCloneCache.TryGetValue(weaponPrefab, out GameObject cached))
            {
                return cached;
            }

            ItemDrop itemDrop = weaponPrefab.GetComponent<ItemDrop>();
            if (itemDrop?.m_itemData?.m_shared == null)
            {
                // A prefab without ItemDrop shared data is returned unchanged and is not cached,
                // so a later call checks it again.
                return weaponPrefab; // 폴백: 원본 그대로, 캐시는 실패 시 남기지 않음
            }

            // 비활성 상태로 복제해 복제본의 Awake 실행을 막음
            bool activeState = weaponPrefab.activeSelf;
            // The same inactive-clone step as for the creature template keeps the clone's Awake
            // from running.
            weaponPrefab.SetActive(false);
            GameObject clone = Object.Instantiate(weaponPrefab);
            weaponPrefab.SetActive(activeState);

            // The suffix gives the clone a name distinct from the source, which the ObjectDB name
            // check requires.
            clone.name = weaponPrefab.name + "_MiniBonemass";
            Object.DontDestroyOnLoad(clone);

            // 스폰 전 예외로 런타임 등록이 실패해도 활성화된 내부 복제본이 오브젝트 배치에 노출되지 않도록 한다.
            clone.SetActive(false);

            ItemDrop.ItemData.SharedData shared = clone.GetComponent<ItemDrop>().m_itemData.m_shared;
            // This is a reference comparison. If it matches, the scaling below would reach the
            // source weapon too, and the code only logs and carries on.
            if (shared == itemDrop.m_itemData.m_shared)
            {
                Plugin.Log.LogWarning($"[MonsterDB:진단] {clone.name} SharedData가 원본과 공유 중 — 독립 복제 실패, 별도 조치 필요");
            }

            // An aiAttackRange of 3 with rangeMult 0.3 becomes 0.9. A minimum range is scaled only
            // when it is above zero.
            shared.m_aiAttackRange *= rangeMult;
            if (shared.m_aiAttackRangeMin > 0f)
            {
                shared.m_aiAttackRangeMin *= rangeMult;
            }
            // The hit range itself is shrunk by MiniBonemassAttackRangePatch during each melee
            // attack; scaling it here as well would apply the multiplier twice.

            // An intervalMult above 1 slows attacks; 2 s × 1.5 gives 3 s.
            shared.m_aiAttackInterval *= intervalMult;

            // Registration may be deferred while no ObjectDB exists; the clone stays queued until
            // then.
            RegisterInObjectDB(clone);

            Plugin.Log.LogInfo($"[MonsterDB] MiniBonemass 전용 무기 생성: {clone.name} — " +
                               $"aiAttackRange={shared.m_aiAttackRange:F2} attackRange={GetAttackRange(shared.m_attack):F2} " +
                               $"secondaryAttackRange={(shared.m_secondaryAttack != null ? GetAttackRange(shared.m_secondaryAttack).ToString("F2") : "N/A")} " +
                               $"aiAttackInterval={shared.m_aiAttackInterval:F2} (rangeMult {rangeMult:F2} / intervalMult {intervalMult:F2})");

            // Only a finished clone is cached, after scaling and queueing.
            s_weaponCloneCache[weaponPrefab] = clone;
            return clone;
        }

        /// <summary>
        /// Returns 0 when the attack or the field is missing, and is used only for logging.
        /// </summary>
        private static float GetAttackRange(Attack attack)
        {
            if (attack == null || s_attackRangeField == null)
            {
                return 0f;
            }

            return (float)(s_attackRangeField.GetValue(attack) ?? 0f);
        }

        // 이름 중복 방어 후 ObjectDB.m_items에 추가하고 m_itemByHash에 등록.
        // 이 리플렉션/내부 레지스트리는 Valheim 버전에 따라 모양이 바뀔 수 있어 예외는 삼키고 로그로 남긴다(미니 본매스 기능은 계속 동작).
        private static readonly List<GameObject> s_pendingObjectDBItems = new List<GameObject>();
        private static readonly MethodInfo s_updateRegistersMethod
            = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        private static void RegisterInObjectDB(GameObject itemPrefab)
        {
            // Items are never removed from the pending list, so each later ObjectDB gets them
            // again through the flush.
            if (!s_pendingObjectDBItems.Contains(itemPrefab))
            {
                s_pendingObjectDBItems.Add(itemPrefab);
            }

            TryFlushPendingObjectDBItems();
        }

        /// <summary>
        /// Does nothing until an ObjectDB instance exists. Items that are destroyed, or that are
        /// already in m_items, are skipped.
        /// </summary>
        internal static void TryFlushPendingObjectDBItems()
        {
            if (ObjectDB.instance == null) return;

            bool added = false;
            var registeredItems = new List<GameObject>();
            foreach (GameObject item in s_pendingObjectDBItems)
            {
                if (item == null || ObjectDB.instance.m_items.Contains(item)) continue;

                // 같은 이름의 아이템이 이미 다른 객체로 존재하면 덮어씀을 막기 위해 스킵
                if (ObjectDB.instance.m_items.Exists(existing => existing != null && existing.name == item.name))
                {
                    Plugin.Log.LogWarning($"[MonsterDB] ObjectDB 등록 스킵(이름 중복): {item.name}");
                    continue;
                }

                ObjectDB.instance.m_items.Add(item);
                added = true;
                registeredItems.Add(item);
            }

            // If nothing new was added, UpdateRegisters is not called, so repeated flushes cost
            // little.
            if (!added)
            {
                return;
            }

            // If the method is not found, the null-conditional call is skipped and the check below
            // still runs. A failure inside the method arrives wrapped by reflection, which is why
            // the inner exception is logged.
            try
            {
                // UpdateRegisters는 인수를 받지 않는 인스턴스 메서드 — 인수 없이 호출해야 함
                s_updateRegistersMethod?.Invoke(ObjectDB.instance, null);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[MonsterDB:진단] UpdateRegisters() 호출 중 예외 — {ex.GetType().Name}: {ex.Message} (내부: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message})");
                // After a failed call the lookup check is skipped.
                return;
            }

            foreach (GameObject item in registeredItems)
            {
                // The lookup must return this exact object; a different object means another item
                // owns that name.
                GameObject looked = ObjectDB.instance.GetItemPrefab(item.name);
                if (looked != item)
                {
                    Plugin.Log.LogWarning($"[MonsterDB] ObjectDB 등록 후 조회 검증 실패: {item.name} — {(looked == null ? "못찾음" : "다른 객체가 조회됨")}");
                }
            }
        }

        // ─── 원본 본매스 공격 아이템 접근성 진단 ──────────────────────
        // Bonemass 프리팹에 Humanoid가 없으면 m_defaultItems/m_randomWeapon 구조가 달라
        // 현재 복제 방식이 실패한다는 뜻 — 다른 접근 방식 필요.
        private static void LogBonemassAttackItems(GameObject original)
        {
            if (s_itemsLogged) return;
            // The flag is set before the check, so the diagnostic runs once whatever its result.
            s_itemsLogged = true;

            if (original.GetComponent<Humanoid>() == null)
            {
                Plugin.Log.LogWarning("[MonsterDB:진단] Bonemass에 Humanoid 컴포넌트 없음 — m_defaultItems 기반 접근 불가, 다른 방식 필요");
            }
        }

        // ─── 미니 본매스 근접 전용 공격 설정 ───────────────────────────
        // 근접 무기만 남기고 각각 사거리/공속을 조정한 전용 복제본으로 교체한다.
        private static void RemoveNonMeleeAttackItems(GameObject mini)
        {
            Humanoid humanoid = mini.GetComponent<Humanoid>();
            // Without a Humanoid the weapon lists are left as they are.
            if (humanoid == null) return;

            float rangeMult    = BonemassConfig.MiniAttackRangeMult.Value;
            float intervalMult = BonemassConfig.MiniAttackIntervalMult.Value;

            // New arrays are assigned on the copy, so the original Bonemass component's lists are
            // not edited here.
            humanoid.m_defaultItems = FilterMeleeOnly(humanoid.m_defaultItems)
                .Select(go => CreateMiniExclusiveWeapon(go, rangeMult, intervalMult)).ToArray();
            humanoid.m_randomWeapon = FilterMeleeOnly(humanoid.m_randomWeapon)
                .Select(go => CreateMiniExclusiveWeapon(go, rangeMult, intervalMult)).ToArray();
        }

        // ─── 근접 공격 타입 판정 헬퍼 ─────────────────────────────────
        // 반환값: Horizontal/Vertical만 true, 그 외(Projectile 등)는 false
        private static GameObject[] FilterMeleeOnly(GameObject[] arr)
        {
            // An empty array is returned unchanged.
            if (arr == null || arr.Length == 0) return arr;
            return arr.Where(go =>
            {
                // Null slots and items whose attack type cannot be read are kept rather than
                // dropped.
                if (go == null) return true;  // null 슬롯 보존
                Attack a = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
                if (a == null) return true;   // 판단 불가면 보존
                // Only the primary attack type decides; a Projectile primary removes the item
                // whatever its secondary attack is.
                bool keep = a.m_attackType == Attack.AttackType.Horizontal
                         || a.m_attackType == Attack.AttackType.Vertical;
                if (!keep)
                {
                    Plugin.Log.LogInfo($"[MonsterDB] MiniBonemass 근접외 공격 제거: {go.name} (attackType={a.m_attackType})");
                }
                return keep;
            }).ToArray();
        }

        // ─── 저항값 파서 ──────────────────────────────────────────────
        private static HitData.DamageModifier ParseModifier(string value, HitData.DamageModifier original)
        {
            // The Inherit match is case-sensitive. Enum.TryParse here is also case-sensitive and
            // accepts numeric text.
            if (string.IsNullOrEmpty(value) || value == "Inherit")
            {
                return original;
            }
            if (System.Enum.TryParse(value, out HitData.DamageModifier parsed))
            {
                return parsed;
            }
            Plugin.Log.LogWarning($"[MonsterDB] 알 수 없는 저항값 '{value}' → Inherit 처리");
            return original;
        }

        // ─── 색조 적용 ────────────────────────────────────────────────
        internal static void ApplyTint(GameObject go, Color tint)
        {
            // 일반 Renderer: _Color 직접 치환 + 색상별 방사광(Emission) 부여
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            // Inactive children are included, so hidden parts are tinted too.
            foreach (var rend in renderers)
            {
                // Particle renderers are skipped because particles are handled separately below.
                if (rend is ParticleSystemRenderer) continue;
                Material[] mats = rend.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each slot gets its own new material, so the Bonemass materials shared with
                    // the source are not changed.
                    Material newMat = new Material(mats[i]);

                    // 베이스 색 틴팅 (알파는 유지)
                    if (newMat.HasProperty("_Color"))
                    {
                        Color original = newMat.color;
                        // A tint of (0.2, 0.8, 0.2) on an opaque color gives (0.2, 0.8, 0.2, 1),
                        // so the original alpha is kept.
                        newMat.color = new Color(tint.r, tint.g, tint.b, original.a);
                    }

                    // 색상별 고유 방사광: HDR(×15) 배율을 곱해 강하게 비춤.
                    // 기본 쉐이더가 _EmissionColor를 발광 버퍼에 기록하려면 "_EMISSION" 키워드가 반드시 켜져 있어야 함.
                    if (newMat.HasProperty("_EmissionColor"))
                    {
                        newMat.EnableKeyword("_EMISSION");
                        // Color times float scales all four channels, so a red of 0.2 becomes 3.0
                        // and alpha is multiplied too.
                        newMat.SetColor("_EmissionColor", tint * 15f);
                    }

                    // 반투명 쉐이더(_TintColor) 틴팅 (알파 0.5)
                    if (newMat.HasProperty("_TintColor"))
                    {
                        // The tint channels are used, but alpha is fixed at 0.5 whatever the
                        // original alpha was.
                        newMat.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, 0.5f));
                    }

                    mats[i] = newMat;
                    // Any non-null slot counts as changed, so materials are reassigned unless
                    // every slot was null.
                    changed = true;
                }
                if (changed)
                {
                    rend.sharedMaterials = mats;
                }
            }

            // 파티클 시스템 — 입자별 알파 대폭 감소(0.06)로 겹침 시 원본 보스 비침 방지.
            // 발산 빈도(rateOverTime/Distance)와 크기도 원본보다 크게 낮춰 아우라만 전해지도록 한다.
            var particles = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particles)
            {
                // These module handles write straight through to the particle system, so nothing
                // needs assigning back.
                var main = ps.main;
                var emission = ps.emission;

                // A rate of 20 per second becomes 2, and start size drops to 35 percent.
                emission.rateOverTimeMultiplier *= 0.1f;
                emission.rateOverDistanceMultiplier *= 0.1f;
                main.startSizeMultiplier *= 0.35f;

                // Only the single start color is read, so the start color always becomes one
                // constant color; an alpha of 1 becomes 0.06.
                Color origStart = main.startColor.color;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(tint.r, tint.g, tint.b, origStart.a * 0.06f));
            }
        }
    }

    // ─── ObjectDB 등록 재시도 패치 ────────────────────────────────────
    // ObjectDB.Awake/CopyOtherDB 후에 pending 공격 아이템 등록 재시도
    [HarmonyPatch]
    internal static class MonsterDBObjectDBRegisterPatch
    {
        /// <summary>
        /// Both ObjectDB methods are patched, so weapon clones queued before any ObjectDB existed
        /// are added when one is set up or copied.
        /// </summary>
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            MonsterDB.TryFlushPendingObjectDBItems();
        }
    }
}
