/*
 * Adds two low-health behaviours to the gd_king boss on the peer that owns it. A postfix on
 * Attack.Start notices its "shoot" attack and asks TheElderRockThrowHandler for a burst. The burst
 * coroutine throws several projectiles in turn, each at the nearest living player in range. Each
 * thrown projectile is recorded by instance ID so that the Projectile.OnHit postfix can deal
 * splash damage around the impact point. Separately, damage received under a health threshold
 * starts a per-boss loop that spawns rings of trees around nearby players. Boss death, local
 * player death and respawn call the CancelAll methods, which stop the coroutines and clear all
 * shared static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // ── Attack.Start 패치 — 뿌리 발사 감지 ─────────────────────────────
    //
    // 훅 포인트: Attack.Start (Postfix)
    //   - 시전자(m_character)가 Humanoid이고 prefab이 gd_king인지 확인
    //   - m_attackAnimation=="shoot" 이면 뿌리 발사로 판별
    [HarmonyPatch(typeof(Attack), "Start")]
    public static class ElderRootShootComboPatch
    {
        private const string BossName    = "gd_king";
        private const string ShootAnim   = "shoot";

        /// <summary>
        /// Private fields read by reflection; both FieldInfo objects are resolved once and reused
        /// for every attack.
        /// </summary>
        private static readonly FieldInfo s_mCharacter =
            AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_attackAnimation =
            AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPostfix]
        public static void Postfix(Attack __instance)
        {
            // The as-cast yields null for non-Humanoid attackers, and those return straight away.
            Humanoid attacker = s_mCharacter.GetValue(__instance) as Humanoid;
            if (attacker == null) return;
            if (Utils.GetPrefabName(attacker.gameObject) != BossName) return;

            string animName = s_attackAnimation.GetValue(__instance) as string;
            if (animName != ShootAnim) return;

            // owner 체크는 TryStartBurst에서 수행
            TheElderRockThrowHandler.TryStartBurst(attacker);
        }
    }

    // ── TheElder 돌 버스트 핸들러 ────────────────────────────────────────
    //
    // 동작:
    // 1. Attack.Start Postfix(ElderRootShootComboPatch)에서 TryStartBurst 위임 수신
    // 2. 가드(활성화/버스트 진행 중/오너십/사망/체력 임계값) 통과 시 코루틴 시작
    // 3. 코루틴 내부에서 RockThrowBurstCount회 연속 발사
    // 4. 각 발사 전 RockThrowDetectRange 내 가장 가까운 플레이어를 타깃으로 선택
    // 5. 투사체 프리팹 생성 후 Projectile.Setup을 리플렉션으로 호출 (multiplier=-1f)
    // 6. OnHit Postfix(ElderRockSplashPatch)에서 착탄 위치에 스플래시 데미지 생성
    internal static class TheElderRockThrowHandler
    {
        /// <summary>
        /// Holds the running burst coroutine, so that CancelAll can stop it part-way through.
        /// </summary>
        private static readonly Dictionary<int, Coroutine> s_active = new Dictionary<int, Coroutine>();
        private static readonly MethodInfo s_projectileSetupMethod = 
            AccessTools.Method(typeof(Projectile), "Setup", null, null);

        /// <summary>
        /// Maps a projectile GameObject's instance ID to the boss that threw it;
        /// ElderRockSplashPatch reads each entry once and removes it.
        /// </summary>
        internal static readonly Dictionary<int, Character> s_thrownProjectiles = new Dictionary<int, Character>();
        private static int      s_nextId            = 0;
        /// <summary>
        /// A single flag shared by every boss instance, so only one burst can run at a time across
        /// the whole game.
        /// </summary>
        private static bool     s_burstInProgress   = false;

        // ── 틱 핸들러 — 현재 동작 없음. 감지는 Attack.Start Postfix가 담당.
        public static void Tick() { }

        // ── 버스트 시작 ───────────────────────────────────────────────
        // ElderRootShootComboPatch에서 호출.
        // 활성화/버스트 진행 중/오너십/체력 가드는 여기에서 수행.
        public static void TryStartBurst(Character elder)
        {
            if (!TheElderConfig.RockThrowEnabled.Value) return;
            if (s_burstInProgress)                       return;

            // 오너 인스턴스에서만 시작. 사망 캐릭터도 제외.
            if (elder == null || !elder.IsOwner() || elder.IsDead()) return;

            float maxHp = elder.GetMaxHealth();
            if (maxHp <= 0f) return;
            // Worked example: 1000 health out of 2500 max gives 40%. With a threshold of 50 the
            // burst starts; at 60% it would not.
            float pct = (elder.GetHealth() / maxHp) * 100f;
            if (pct > TheElderConfig.RockThrowHealthThreshold.Value) return;

            // Set before the coroutine starts, so any shoot attacks during the burst are ignored
            // until BurstSequence or CancelAll clears the flag.
            s_burstInProgress = true;
            Plugin.Log.LogInfo($"[Elder:돌던지기] 뿌리 발사 감지 → 버스트 시작 (체력 {pct:F0}%)");

            int id = s_nextId++;
            Coroutine co = Plugin.Instance.StartCoroutine(BurstSequence(elder, id));
            // A burst with no target ends inside StartCoroutine; only a running one is kept.
            if (s_burstInProgress) s_active[id] = co;
        }

        // ── 버스트 순차 실행 ──────────────────────────────────────────
        // 여러 발 던지기. 엘더가 dead/null이면 남은 발 조기 종료.
        private static IEnumerator BurstSequence(Character elder, int burstId)
        {
            // A configured count of 0 or less still gives one throw.
            int   count    = Mathf.Max(1, TheElderConfig.RockThrowBurstCount.Value);
            float interval = TheElderConfig.RockThrowBurstInterval.Value;

            for (int i = 0; i < count; i++)
            {
                if (elder == null || elder.IsDead()) break;

                // The target is picked again before every throw, so the burst follows whichever
                // player is currently closest.
                Player target = GetNearestPlayer(elder.transform.position,
                                                 TheElderConfig.RockThrowDetectRange.Value);
                if (target == null) break; // 사거리 내 플레이어 없음 → 버스트 조기 종료

                int id = s_nextId++;
                // Yielding the nested enumerator makes Unity run ThrowSequence to completion
                // before the interval wait and the next throw.
                yield return ThrowSequence(elder, target, id);

                // There is no wait after the last throw, so the flag is cleared as soon as the
                // final projectile has been fired.
                if (i < count - 1 && interval > 0f)
                    yield return new WaitForSeconds(interval);
            }

            // Reached only when the loop ends on its own; if the coroutine is stopped, CancelAll
            // resets this flag and the table instead.
            s_burstInProgress = false;
            s_active.Remove(burstId);
        }

        // ── 단발 발사 시퀀스 ─────────────────────────────────────────
        //
        // 프리팹 Instantiate → Projectile.Setup으로 초기화(공격자 정보 유지)
        // → 스플래시용으로 투사체와 엘더를 연결.
        // Projectile이 없는 프리팹은 Rigidbody 속도로 대체.
        private static IEnumerator ThrowSequence(Character elder, Player target, int throwId)
        {
            // 발사 애니메이션 트리거
            if (elder != null && !elder.IsDead())
            {
                // The trigger is sent before the start delay, so the animation plays while the
                // throw waits.
                Animator animator = elder.GetComponentInChildren<Animator>();
                if (animator != null)
                    animator.SetTrigger("shoot");
            }

            float startDelay = TheElderConfig.RockThrowStartDelay.Value;
            if (startDelay > 0f)
                yield return new WaitForSeconds(startDelay);

            // 대기 동안 Scene 전환 등으로 ZNetScene.instance가 null이 될 수 있음.
            if (ZNetScene.instance == null)
            {
                s_active.Remove(throwId);
                yield break;
            }

            // 대기 중 타깃/엘더 사망 시 즉시 종료
            if (elder == null || elder.IsDead())
            {
                s_active.Remove(throwId);
                yield break;
            }
            if (target == null || target.IsDead())
            {
                s_active.Remove(throwId);
                yield break;
            }

            // 투사체 프리팹 조회
            string prefabName = TheElderConfig.RockThrowProjectilePrefab.Value;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning(
                    $"[Elder:돌던지기] 투사체 프리팹 '{prefabName}' 없음"
                  + $" — Config의 RockThrowProjectilePrefab 이름을 확인하세요");
                s_active.Remove(throwId);
                yield break;
            }

            // 목표 위치 계산 (호출 시점의 실시간 좌표 사용)
            Vector3 targetPoint = target.GetCenterPoint();
            // Worked example: the projectile spawns 2 m above the boss's centre point and then 3 m
            // towards the target, outside the boss's body.
            Vector3 elderPos    = elder.GetCenterPoint() + Vector3.up * 2f;
            Vector3 direction   = (targetPoint - elderPos).normalized;
            Vector3 spawnPos    = elderPos + direction * 3f;

            // 발사 벡터 계산 → Setup()에 그대로 전달.
            Vector3 velocity = CalculateLaunchVelocity(spawnPos, targetPoint,
                TheElderConfig.RockThrowSpeed.Value,
                TheElderConfig.RockThrowArcHeight.Value);
            // LookRotation needs a non-zero vector; near-zero velocities fall back to the identity
            // rotation.
            Quaternion rotation = velocity.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(velocity.normalized)
                : Quaternion.identity;

            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPos, rotation);

            Projectile proj = go.GetComponent<Projectile>();
            if (proj != null)
            {
                // HitData 구성
                HitData hitData = new HitData();
                // Only blunt damage is set. The hit can be dodged and blocked, and the attacker is
                // recorded as the boss.
                hitData.m_damage.m_blunt = TheElderConfig.RockThrowDamageBlunt.Value;
                hitData.m_dodgeable   = true;
                hitData.m_blockable   = true;
                hitData.m_pushForce   = TheElderConfig.RockThrowPushForce.Value;
                hitData.m_hitType     = HitData.HitType.EnemyHit;
                hitData.SetAttacker(elder);

                // Setup(character, velocity, hitNoise, hitData, item, attack) — hitNoise=-1f
                s_projectileSetupMethod?.Invoke(proj, new object[] {
                    elder, velocity, -1f, hitData, null, null
                });

                // 스플래시용 엘더 참조 저장 (OnHit Postfix에서 조회)
                s_thrownProjectiles[go.GetInstanceID()] = elder;
                // The entry is registered only when a Projectile component exists, so
                // Rigidbody-only throws never get splash damage.
                Plugin.Log.LogInfo(
                    $"[Elder:돌던지기] 발사 완료 — 속도 {velocity.magnitude:F1} m/s "
                  + $"/ 거리 {Vector3.Distance(spawnPos, targetPoint):F1} m");
            }
            else
            {
                // 프리팹에 Projectile 없음 → Rigidbody 물리 발사체로 폴백
                Plugin.Log.LogWarning(
                    $"[Elder:돌던지기] '{prefabName}'에 Projectile 컴포넌트 없음"
                  + $" — Rigidbody 물리로 대체 시도");
                Rigidbody rb = go.GetComponent<Rigidbody>();
                // On the Rigidbody path, the same launch velocity is applied directly, with no
                // damage data attached.
                if (rb != null)
                    rb.velocity = velocity;
            }

            s_active.Remove(throwId);
        }

        // ── 유틸 ─────────────────────────────────────────────────────

        private static Player GetNearestPlayer(Vector3 origin, float maxRange)
        {
            Player nearest    = null;
            float  nearestDist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                // Distance is measured from the boss's position. Because the comparison is strict,
                // the first player found keeps a tie. With no player inside maxRange, null is
                // returned.
                if (d > maxRange || d >= nearestDist) continue;
                nearestDist = d;
                nearest     = p;
            }
            return nearest;
        }

        // 발사 벡터 계산 — from에서 to로 향하는 벡터에 arcHeight를 더하고 정규화 후 speed 적용.
        private static Vector3 CalculateLaunchVelocity(Vector3 from, Vector3 to,
                                                       float speed, float arcHeight)
        {
            // Takes the horizontal distance, then aims along it with the height difference plus
            // arcHeight as the vertical part. Worked example: from the origin to (10, 2, 0) with
            // arcHeight 3 gives (10, 5, 0), normalised to about (0.894, 0.447, 0); at speed 20
            // this is about (17.9, 8.9, 0).
            Vector3 toTarget = to - from;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            float   dist = flat.magnitude;

            // When the target is almost straight above or below, there is no horizontal direction,
            // so the projectile is launched straight up.
            if (dist < 0.01f)
                return Vector3.up * speed;

            Vector3 launch = (flat.normalized * dist + Vector3.up * (toTarget.y + arcHeight)).normalized;
            return launch * speed;
        }

        // ── 외부 취소 진입점 ──────────────────────────────────────────
        //
        // 호출 시점:
        //   TheElderDeathCancelRockThrowPatch.Postfix — 엘더 사망 시
        //   PlayerDeathCancelRockThrowPatch.Postfix — 로컬 플레이어 사망 시
        //
        // 이미 발사된 투사체는 씬에 남아 있음.
        public static void CancelAll()
        {
            if (s_active.Count > 0)
            {
                foreach (var kv in s_active)
                {
                    if (kv.Value != null)
                        Plugin.Instance.StopCoroutine(kv.Value);
                }
                Plugin.Log.LogInfo($"[Elder:돌던지기] 코루틴 {s_active.Count}개 취소");
                s_active.Clear();
            }
            // 스플래시 추적 참조만 정리 (씬 객체는 그대로 남김)
            s_thrownProjectiles.Clear();
            // 버스트 플래그 초기화
            s_burstInProgress = false;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class TheElderDeathCancelRockThrowPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // This runs on every peer for any gd_king death, without checking ownership.
            if (Utils.GetPrefabName(__instance.gameObject) != "gd_king") return;
            TheElderRockThrowHandler.CancelAll();
            Plugin.Log.LogInfo("[Elder:돌던지기] 엘더 사망 — 코루틴 초기화");
        }
    }

    // ── 플레이어 사망 시 버스트 리셋 ────────────────────────────
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathCancelRockThrowPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the local player's own death resets the state; deaths of remote players are
            // ignored.
            if (!__instance.IsOwner()) return;
            TheElderRockThrowHandler.CancelAll();
        }
    }

    // ── 투사체 OnHit 스플래시 데미지 후킹 ───────────────────────────────
    // OnHit 위치 기준으로 반경 내 플레이어에게 스플래시 데미지 생성.
    // OnHit은 private이므로 "OnHit" 문자열로 대상 지정.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class ElderRockSplashPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Projectile __instance, Vector3 hitPoint)
        {
            if (!TheElderConfig.RockThrowSplashEnabled.Value) return;

            // ThrowSequence에서 등록된 투사체만 처리
            int instId = __instance.gameObject.GetInstanceID();
            // Every projectile in the game passes through this postfix; only those registered by
            // ThrowSequence continue past this point.
            if (!TheElderRockThrowHandler.s_thrownProjectiles.TryGetValue(instId, out Character elder))
                return;
            // Removed before any damage is dealt, so a projectile causes splash damage at most
            // once even if OnHit fires again.
            TheElderRockThrowHandler.s_thrownProjectiles.Remove(instId);

            float   radius  = TheElderConfig.RockThrowSplashRadius.Value;
            float   damage  = TheElderConfig.RockThrowSplashDamage.Value;
            int     hitCount = 0;
            
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                // Range is the straight-line distance to the player's feet position. Each player
                // in range gets their own knock-back direction away from the impact point.
                if (Vector3.Distance(hitPoint, p.transform.position) > radius) continue;

                HitData hit = new HitData();
                hit.m_damage.m_blunt = damage;
                hit.m_dodgeable   = true;
                hit.m_blockable   = true;
                hit.m_pushForce   = TheElderConfig.RockThrowSplashPushForce.Value;
                hit.m_hitType     = HitData.HitType.EnemyHit;
                hit.m_point       = hitPoint;
                hit.m_dir         = (p.transform.position - hitPoint).normalized;
                hit.SetAttacker(elder);
                p.Damage(hit);
                hitCount++;
            }

            // 스플래시 VFX 재생 — 빈 문자열이면 생략
            string vfx = TheElderConfig.RockThrowSplashVFX.Value;
            if (!string.IsNullOrEmpty(vfx))
                BossVFXManager.PlayAndDestroy(vfx, hitPoint, 5f);

            if (hitCount > 0)
                Plugin.Log.LogInfo(
                    $"[Elder:스플래시] 착탄 — 반경 {radius}m, {hitCount}명 피격, 데미지 {damage}");
        }
    }

    // ── 엘더별 나무 스폰 루프 상태 ──────────────────────────────
    internal class TheElderTreeTracker
    {
        public bool      IsRunning;
        public Coroutine SpawnCoroutine;
    }

    internal static class TheElderTreeState
    {
        private static readonly Dictionary<int, TheElderTreeTracker> s_map =
            new Dictionary<int, TheElderTreeTracker>();

        /// <summary>
        /// Creates the tracker on first use for a boss instance ID. Later calls return the same
        /// object, so the IsRunning flag persists between hits.
        /// </summary>
        public static TheElderTreeTracker GetOrCreate(int id)
        {
            if (!s_map.TryGetValue(id, out TheElderTreeTracker tracker))
            {
                tracker = new TheElderTreeTracker();
                s_map[id] = tracker;
            }
            return tracker;
        }

        public static void ClearAll()
        {
            foreach (var kv in s_map)
            {
                // The flags are reset before the map is cleared, so a SpawnLoop that still holds
                // the tracker sees it as no longer running.
                kv.Value.IsRunning      = false;
                kv.Value.SpawnCoroutine = null;
            }
            s_map.Clear();
        }
    }

    // ── 피격 시 체력 임계값 이하이면 나무 스폰 루프 시작 ─────────────
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class TheElderTreeTriggerPatch
    {
        private const string BossName = "gd_king";

        /// <summary>
        /// RPC_Damage runs each time damage arrives. The checks below decide on the owner's copy
        /// only, using health after the hit.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (!TheElderConfig.TreeSpawnEnabled.Value) return;
            if (!IsElderOwner(__instance)) return;

            float maxHp = __instance.GetMaxHealth();
            if (maxHp <= 0f) return;
            float hpPct = (__instance.GetHealth() / maxHp) * 100f;
            if (hpPct > TheElderConfig.TreeSpawnHealthThreshold.Value) return;

            TheElderTreeTracker tracker = TheElderTreeState.GetOrCreate(__instance.GetInstanceID());
            // Stops a second loop from starting on each later hit while the first one is still
            // running.
            if (tracker.IsRunning) return;

            Plugin.Log.LogInfo($"[Elder] 나무 스폰 루프 시작! 체력 {hpPct:F0}%");
            tracker.IsRunning = true;
            Coroutine co = Plugin.Instance.StartCoroutine(TheElderTreeSequence.SpawnLoop(__instance, tracker));
            tracker.SpawnCoroutine = co;
            // The coroutine is also tracked in TheElderTreeSequence so that CancelAll can stop it,
            // even for trackers that have already been cleared.
            TheElderTreeSequence.Track(co);
        }

        private static bool IsElderOwner(Character c)
        {
            if (c == null || c.IsDead()) return false;
            if (!c.IsOwner()) return false;
            return Utils.GetPrefabName(c.gameObject) == BossName;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class TheElderDeathCancelTreePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // Any gd_king death stops every tree loop and clears the trackers of all boss
            // instances.
            if (Utils.GetPrefabName(__instance.gameObject) != "gd_king") return;
            Plugin.Log.LogInfo("[Elder] 보스 사망 — 나무 스폰 루프 중단");
            TheElderTreeSequence.CancelAll();
        }
    }

    // 플레이어 사망/부활 상태 리셋
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathCancelElderTreePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the local player's death cancels; deaths of remote players are ignored.
            if (!__instance.IsOwner()) return;
            TheElderTreeSequence.CancelAll();
        }
    }

    [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
    public static class PlayerRespawnCancelElderTreePatch
    {
        /// <summary>
        /// Also cancels when the local player is set again, so no loop survives into a new life.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix() =>
            TheElderTreeSequence.CancelAll();
    }

    // ── TheElder 페이즈별 나무 연출 시퀀스 ──────────────────────────────
    public static class TheElderTreeSequence
    {
        // 지면 높이 보정용 레이어 마스크 (terrain | Default | static_solid)
        private static readonly int s_groundMask =
            LayerMask.GetMask(new[] { "terrain", "Default", "static_solid" });

        /// <summary>
        /// Every tree loop started by TheElderTreeTriggerPatch. CancelAll stops them all and
        /// empties the list; loops that end on their own stay listed until then.
        /// </summary>
        private static readonly List<Coroutine> s_active = new List<Coroutine>();

        public static void Track(Coroutine co)
        {
            if (co != null) s_active.Add(co);
        }

        public static void CancelAll()
        {
            foreach (Coroutine co in s_active)
                if (co != null) Plugin.Instance.StopCoroutine(co);
            if (s_active.Count > 0)
                Plugin.Log.LogInfo($"[Elder] 나무 스폰 코루틴 취소 {s_active.Count}개");
            s_active.Clear();
            TheElderTreeState.ClearAll();
        }

        internal static IEnumerator SpawnLoop(Character elder, TheElderTreeTracker tracker)
        {
            // The first ring appears straight away; after that, the interval is read again on each
            // pass, so config changes apply to the next wait.
            SpawnTreesAroundPlayers(elder); // 즉시 1회 스폰
            while (true)
            {
                yield return new WaitForSeconds(TheElderConfig.TreeSpawnInterval.Value);

                // The loop ends if the boss is gone, the scene has unloaded, or health has gone
                // back above the threshold. A later hit below the threshold then starts a new
                // loop.
                if (elder == null || elder.IsDead() || ZNetScene.instance == null) break;
                float maxHp = elder.GetMaxHealth();
                if (maxHp <= 0) break;
                float hpPct = (elder.GetHealth() / maxHp) * 100f;
                if (hpPct > TheElderConfig.TreeSpawnHealthThreshold.Value) break;

                SpawnTreesAroundPlayers(elder);
            }
            // Reached only on a normal exit. When the coroutine is stopped,
            // TheElderTreeState.ClearAll resets the tracker instead.
            tracker.IsRunning      = false;
            tracker.SpawnCoroutine = null;
            Plugin.Log.LogInfo("[Elder] 나무 스폰 루프 종료");
        }

        // ── 링 형태 스폰 ─────────────────────────────────────────────
        // 엘더로부터 TreePlayerDetectRange 내에 있는 각 플레이어를 중심으로
        // TreeSpawnRadius 반경의 링 형태로 나무를 스폰
        private static void SpawnTreesAroundPlayers(Character elder)
        {
            if (ZNetScene.instance == null) return;

            string treePrefab = TheElderConfig.TreePrefab.Value;
            if (string.IsNullOrEmpty(treePrefab)) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(treePrefab);
            if (prefab == null)
            {
                Plugin.Log.LogWarning(
                    $"[Elder] 나무 프리팹 '{treePrefab}' 없음 — Config의 TreePrefab 이름을 확인하세요");
                return;
            }

            float playerRange  = TheElderConfig.TreePlayerDetectRange.Value;
            float spawnRadius  = TheElderConfig.TreeSpawnRadius.Value;
            int   treeCount    = TheElderConfig.TreeCount.Value;
            int   total        = 0;

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                // Players are picked by their distance to the boss, but each ring is centred on
                // the player.
                if (Vector3.Distance(p.transform.position, elder.transform.position) > playerRange)
                    continue;

                total += SpawnTreeCircle(prefab, p.transform.position, spawnRadius, treeCount);
                Plugin.Log.LogInfo(
                    $"[Elder] '{p.GetPlayerName()}' 주변 나무 {treeCount}그루 스폰 "
                  + $"(반경 {spawnRadius}m)");
            }

            if (total > 0)
                Plugin.Log.LogInfo($"[Elder] 총 나무 {total}그루 스폰 완료");
        }

        private static int SpawnTreeCircle(
            GameObject prefab, Vector3 center, float radius, int count)
        {
            int spawned   = 0;
            // Worked example: a count of 4 gives 90-degree steps, and i = 1 places a tree at
            // center.x + radius, center.z. With a count of 0 or less the loop never runs, and 0 is
            // returned.
            float angStep = 360f / count;

            for (int i = 0; i < count; i++)
            {
                float rad = i * angStep * Mathf.Deg2Rad;
                float x   = center.x + Mathf.Sin(rad) * radius;
                float z   = center.z + Mathf.Cos(rad) * radius;
                float y   = GetGroundHeight(x, center.y, z);
                Vector3    spawnPos = new Vector3(x, y, z);
                Quaternion rot      = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

                try
                {
                    UnityEngine.Object.Instantiate(prefab, spawnPos, rot);
                    spawned++;
                }
                catch (Exception ex)
                {
                    // A failed instantiation is logged and skipped, and the rest of the ring still
                    // spawns; only successful spawns are counted.
                    Plugin.Log.LogError($"[Elder] 나무 스폰 실패 (인덱스 {i}): {ex.Message}");
                }
            }
            return spawned;
        }

        // 지형 레이캐스트로 높이 보정 — 실패 시 기준 높이 사용
        private static float GetGroundHeight(float x, float fallbackY, float z)
        {
            // The ray starts 100 m above the reference height and is 300 m long, so it finds
            // ground from 100 m above down to 200 m below. Otherwise the player's height is used.
            Vector3 origin = new Vector3(x, fallbackY + 100f, z);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 300f, s_groundMask))
                return hit.point.y;
            return fallbackY;
        }
    }
}
