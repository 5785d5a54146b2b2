/*
 * Spawns visual-effect prefabs taken from ZNetScene, locally and on every peer. Before a copy is
 * shown, its ZNetView, ZSyncTransform and ZSyncAnimation components are stripped, and SpawnSafe
 * also strips Aoe, so the copy is a plain local object. Multiplayer use goes through routed RPCs
 * on ZRoutedRpc. The PlayGlobal methods send to target 0L, and each receiver spawns the effect
 * through PlayAndDestroy or SpawnSafe. ForceJumpPlayer instead targets the one peer whose
 * character is the given player. Harmony postfixes drive the lifecycle: ZNetScene.Awake fills the
 * cache, registers RPCs and registers vfx_GodExplosion as destroyable; ZNet.Awake registers RPCs;
 * ZNetScene.OnDestroy clears the shared _cache, _safeToDestroy and flags.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace bossadd
{
    /// <summary>
    /// VFX 매니저 - 씬 로딩 시 VFX 캐싱
    /// ZNetScene.Awake에서 초기화, 씬 언로드 시 캐시 정리
    /// </summary>
    public static class BossVFXManager
    {
        // ── Prefab cache ─────────────────────────────────────────────────────────
        private static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        
        // Destroyable으로 등록된 프리팹 (이것들만 Destroy 가능)
        private static readonly HashSet<string> _safeToDestroy = new HashSet<string>(StringComparer.Ordinal);

        private static AssetBundle _magicCircleBundle;
        private static GameObject _magicCirclePrefab;

        // ── State ─────────────────────────────────────────────────────────────────
        private static bool _initialized = false;
        /// <summary>
        /// _rpcRegistered stops double registration, since both Awake postfixes and every
        /// PlayGlobal call reach RegisterRpc. ClearCache resets it so the next session registers
        /// again.
        /// </summary>
        private static bool _rpcRegistered = false;

        // ZNet 내부 필드
        private static readonly FieldInfo s_peersField           = AccessTools.Field(typeof(ZNet), "m_peers");
        /// <summary>
        /// AccessTools.Field returns null when a member does not exist, and every use below goes
        /// through ?. so a missing field gives default values rather than an exception. ForceJump
        /// is looked up by its exact (Vector3, bool) signature, public or not.
        /// </summary>
        private static readonly FieldInfo s_peerCharacterIdField = AccessTools.Field(typeof(ZNetPeer), "m_characterID");
        private static readonly FieldInfo s_peerUidField         = AccessTools.Field(typeof(ZNetPeer), "m_uid");
        private static readonly MethodInfo s_forceJumpMethod =
            typeof(Character).GetMethod("ForceJump",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new Type[] { typeof(Vector3), typeof(bool) }, null);

        // RPC 이름
        private const string RpcPlayVFX       = "BossAdd_PlayVFX";    // 월드 위치
        /// <summary>
        /// The same string both registers the handler and names the invoked RPC, so these names
        /// must be identical on every peer.
        /// </summary>
        private const string RpcPlayVFXScaled = "BossAdd_PlayVFXScaled"; // 스케일 적용 월드 위치
        private const string RpcPlayVFXAttached = "BossAdd_PlayVFXAttached"; // 대상에 부착
        private const string RpcForceJump     = "BossAdd_ForceJump";   // 강제 점프

        // ─────────────────────────────────────────────────────────────────────────
        // 초기화 및 프리팹 캐싱
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>씬 로딩 완료 후 호출 (ZNetScene.Awake에서)</summary>
        public static void Initialize()
        {
            // Runs once per scene; the flag is cleared by ClearCache.
            if (_initialized)
                return;
            
            // 필수 VFX 프리팹 사전 등록
            string[] essentialPrefabs = {
                "lightningAOE",
                "vfx_GodExplosion"
            };

            foreach (var prefabName in essentialPrefabs)
            {
                // TryCachePrefab skips names that are missing, so the logged count can be below
                // two.
                TryCachePrefab(prefabName);
            }

            _initialized = true;
            Plugin.Log.LogInfo($"[BossVFX] 초기화 완료 ({_cache.Count}개 캐싱)");
        }

        /// <summary>
        /// Stores the scene prefab itself, not a copy. It does nothing when the name is already
        /// cached or ZNetScene does not exist yet.
        /// </summary>
        private static void TryCachePrefab(string prefabName)
        {
            if (_cache.ContainsKey(prefabName))
                return;

            if (ZNetScene.instance == null)
                return;

            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab != null)
            {
                // 프리팹 자체를 캐시에 보관하고 Play()에서 Instantiate로 복제하여 사용.
                _cache[prefabName] = prefab;
            }
        }

        /// <summary>
        /// 프리팹을 Destroyable로 등록 (인스턴스화 후 ZNetView 제거)
        /// </summary>
        public static void RegisterAsDestroyable(string prefabName)
        {
            // The guard checks _safeToDestroy, not _cache. For example, Initialize first caches
            // the raw vfx_GodExplosion prefab, and this method still runs and replaces that entry
            // with its stripped clone.
            if (_safeToDestroy.Contains(prefabName))
                return;

            if (ZNetScene.instance == null)
                return;

            var originalPrefab = ZNetScene.instance.GetPrefab(prefabName);
            if (originalPrefab == null)
            {
                Plugin.Log.LogWarning($"[BossVFX] RegisterAsDestroyable: '{prefabName}' 없음");
                return;
            }

            // 원본 비활성화 (Awake 방지)
            bool wasActive = originalPrefab.activeSelf;
            // Deactivating the source makes the clone inactive from creation, so Awake on its
            // components, ZNetView included, never runs before they are removed. The source's own
            // active state is restored straight after.
            originalPrefab.SetActive(false);

            // 복제
            var clone = Object.Instantiate(originalPrefab);

            // 원본 상태 복원
            originalPrefab.SetActive(wasActive);

            // Instantiate appends "(Clone)" to the name, so the plain prefab name is set again.
            clone.name = prefabName;  // 이름 유지 (Destroy 시 판별용)
            // Keeps the template alive across scene loads until ClearCache destroys it.
            Object.DontDestroyOnLoad(clone);

            // ZNetView와 ZSyncTransform 제거
            var views = clone.GetComponentsInChildren<ZNetView>(true);
            foreach (var view in views)
            {
                // DestroyImmediate removes the components at once, so a copy instantiated from
                // this template in the same frame never contains them.
                Object.DestroyImmediate(view);
            }

            var syncs = clone.GetComponentsInChildren<ZSyncTransform>(true);
            foreach (var sync in syncs)
            {
                Object.DestroyImmediate(sync);
            }

            var syncAnims = clone.GetComponentsInChildren<ZSyncAnimation>(true);
            foreach (var syncAnim in syncAnims)
            {
                Object.DestroyImmediate(syncAnim);
            }

            // The template stays inactive; Play activates each copy made from it.
            clone.SetActive(false);
            _cache[prefabName] = clone;
            // Only names added here get a timed Destroy in Play, and only their entries are
            // destroyed by ClearCache.
            _safeToDestroy.Add(prefabName);

            Plugin.Log.LogInfo($"[BossVFX] '{prefabName}' Destroyable 등록 완료");
        }

        // ─────────────────────────────────────────────────────────────────────────
        // VFX 재생
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// 프리팹을 재생 (캐시된 Destroyable 사용)
        /// </summary>
        public static GameObject? Play(string prefabName, Vector3 position, float lifetime = 3f)
        {
            if (string.IsNullOrEmpty(prefabName))
                return null;

            if (ZNetScene.instance == null)
            {
                return null;
            }

            // Any exception is logged and turns into a null result.
            try
            {
                // 캐시된 Destroyable 프리팹 찾기
                if (!_cache.TryGetValue(prefabName, out var cachedPrefab) || cachedPrefab == null)
                {
                    // 캐시에 없으면 씬에서 원본 가져오기
                    var originalPrefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (originalPrefab == null)
                    {
                        Plugin.Log.LogWarning($"[BossVFX] 프리팹 '{prefabName}' 없음");
                        return null;
                    }

                    // 인스턴스화하지 않고 원본을 캐시에 저장
                    // Play()에서 Instantiate로 복제하여 사용
                    _cache[prefabName] = originalPrefab;
                    // A cache miss stores the raw scene prefab, not a stripped clone. Because that
                    // name is not in _safeToDestroy, the lifetime argument below is ignored for
                    // it.
                    cachedPrefab = originalPrefab;
                }

                // 캐시된 프리팹 복제
                var instance = Object.Instantiate(cachedPrefab, position, Quaternion.identity);
                if (instance == null)
                {
                    return null;
                }

                // 복제본 활성화 확인
                if (!instance.activeSelf)
                {
                    // Copies of a destroyable template start inactive because the template is
                    // inactive.
                    instance.SetActive(true);
                }

                // 생명주기 후 삭제
                if (lifetime > 0 && _safeToDestroy.Contains(prefabName))
                {
                    // Example: after registration, Play("vfx_GodExplosion", pos) is destroyed
                    // after 3 seconds, while Play("lightningAOE", pos) ignores the lifetime and
                    // leaves cleanup to the caller.
                    Object.Destroy(instance, lifetime);
                }

                return instance;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] Play({prefabName}) 실패: {ex.Message}");
                return null;
            }
        }

        /// <summary>원본 프리팹을 SpawnSafe로 복제 후 생명주기 관리하며 플레이</summary>
        public static GameObject? PlayAndDestroy(string prefabName, Vector3 position, float lifetime = 3f)
        {
            // Bypasses _cache and builds a fresh stripped instance on every call. A lifetime of 0
            // or less leaves the object alive.
            var go = SpawnSafe(prefabName, position, Quaternion.identity);
            if (go != null && lifetime > 0f)
                Object.Destroy(go, lifetime);
            return go;
        }

        /// <summary>
        /// 파티클 스케일 적용
        /// </summary>
        public static void ApplyParticleScale(GameObject go, float scale)
        {
            // Returns without change for a null object, a non-positive scale, or a scale
            // approximately equal to 1.
            if (go == null || scale <= 0 || Mathf.Approximately(scale, 1f))
                return;

            var particles = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particles)
            {
                var main = ps.main;
                // With Hierarchy mode each particle system follows the root transform's scale set
                // below; in Local mode a child system would ignore it.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            // The scale multiplies the current scale, e.g. a root at 1 scaled by 2.5 becomes 2.5,
            // and scaling the same object again gives 6.25.
            go.transform.localScale *= scale;
        }

        /// <summary>
        /// SpawnSafe 패턴: 프리팹 임시 비활성화 후 Instantiate (ZNetView 제거)
        /// </summary>
        public static GameObject? SpawnSafe(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(prefabName))
                return null;

            if (ZNetScene.instance == null)
                return null;

            try
            {
                var originalPrefab = ZNetScene.instance.GetPrefab(prefabName);
                if (originalPrefab == null)
                {
                    Plugin.Log.LogWarning($"[BossVFX] SpawnSafe: '{prefabName}' 없음");
                    return null;
                }

                bool wasActive = originalPrefab.activeSelf;
                // Same deactivate, instantiate, restore order as RegisterAsDestroyable, so Awake
                // does not run on the networked components of the copy.
                originalPrefab.SetActive(false);

                var instance = Object.Instantiate(originalPrefab, position, rotation);
                originalPrefab.SetActive(wasActive);

                // ZNetView/ZSyncTransform/ZSyncAnimation 제거
                var views = instance.GetComponentsInChildren<ZNetView>(true);
                foreach (var view in views)
                {
                    Object.DestroyImmediate(view);
                }

                var syncs = instance.GetComponentsInChildren<ZSyncTransform>(true);
                foreach (var sync in syncs)
                {
                    Object.DestroyImmediate(sync);
                }

                var syncAnims = instance.GetComponentsInChildren<ZSyncAnimation>(true);
                foreach (var syncAnim in syncAnims)
                {
                    Object.DestroyImmediate(syncAnim);
                }

                // Aoe 데미지 컴포넌트 제거
                var aoes = instance.GetComponentsInChildren<Aoe>(true);
                // With Aoe gone, copies spawned through PlayAndDestroy or the attached RPC are
                // purely visual.
                foreach (var aoe in aoes)
                {
                    Object.DestroyImmediate(aoe);
                }

                // Activation comes only after stripping, so Awake runs only on the components that
                // remain.
                instance.SetActive(true);
                return instance;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] SpawnSafe({prefabName}) 실패: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 안전한 Destroy (ZNetView 보호)
        /// </summary>
        public static void SafeDestroy(GameObject? obj, float delay = 0f)
        {
            // A null object is ignored.
            if (obj == null)
                return;

            // ZNetView 검사
            var view = obj.GetComponentInChildren<ZNetView>(true);
            // Any ZNetView left in the hierarchy blocks the destroy; the object is logged and left
            // alive.
            if (view != null)
            {
                Plugin.Log.LogError($"[BossVFX] SafeDestroy 차단 — '{obj.name}'에 ZNetView가 남아있는 상태로 Destroy가 시도됨(m_instances 유령 항목 → 무한 로딩 위험). 원본 프리팹을 직접 Object.Instantiate() 했는지 확인하고, BossVFXManager.SpawnSafe()/PlayAndDestroy()로 교체하세요.");
                return;
            }

            // The delay is in seconds; 0 destroys at the end of the current frame.
            Object.Destroy(obj, delay);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // RPC 등록 (멀티플레이어)
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>ZNet.Awake 시 RPC 등록</summary>
        public static void RegisterRpc()
        {
            // Logs before the guard so that repeated calls from both Awake postfixes show up.
            Plugin.Log.LogInfo($"[BossVFX] RegisterRpc called. _rpcRegistered={_rpcRegistered}, ZRoutedRpc={(ZRoutedRpc.instance == null ? "null" : "ok")}");
            
            if (_rpcRegistered)
                return;

            var rpcInstance = ZRoutedRpc.instance;
            // When ZRoutedRpc does not exist yet, the flag stays false, so the next PlayGlobal or
            // ForceJumpPlayer call tries again.
            if (rpcInstance == null)
            {
                Plugin.Log.LogWarning($"[BossVFX] RegisterRpc: ZRoutedRpc.instance == null — 등록 스킵");
                return;
            }

            // VFX 재생 RPC (월드 위치)
            rpcInstance.Register<string, Vector3, float>(RpcPlayVFX,
                (_, name, pos, lt) => { PlayAndDestroy(name, pos, lt); });

            // VFX 재생 RPC (스케일 적용 월드 위치)
            rpcInstance.Register<string, Vector3, float, float>(RpcPlayVFXScaled,
                (_, name, pos, lt, scale) => {
                    // Scale is applied after spawning, onto the object that PlayAndDestroy has
                    // already scheduled for destruction.
                    var go = PlayAndDestroy(name, pos, lt);
                    if (go != null)
                    {
                        ApplyParticleScale(go, scale);
                    }
                });

            // VFX 부착 재생 RPC (대상 ZDOID에 부착)
            rpcInstance.Register<ZDOID, string, float>(RpcPlayVFXAttached,
                (_, targetId, name, duration) => {
                    // If the target is not instantiated on this peer, nothing plays here.
                    var targetGo = ZNetScene.instance?.FindInstance(targetId);
                    if (targetGo == null) return;
                    var go = SpawnSafe(name, targetGo.transform.position, Quaternion.identity);
                    if (go == null) return;
                    // worldPositionStays is true, so the effect keeps its spawn point and then
                    // moves with the target.
                    go.transform.SetParent(targetGo.transform, true);
                    // SpawnSafe has already stripped every ZNetView, so this SafeDestroy call is
                    // not blocked; the duration becomes its delay.
                    SafeDestroy(go, duration);
                });

            // 강제 점프 RPC
            rpcInstance.Register<Vector3>(RpcForceJump,
                (_, vel) => {
                    // The receiving peer applies the jump to its own local player, which is the
                    // character it controls.
                    if (Player.m_localPlayer != null)
                        s_forceJumpMethod?.Invoke(Player.m_localPlayer, new object[] { vel, true });
                });

            _rpcRegistered = true;
            Plugin.Log.LogInfo($"[BossVFX] RPC 등록 완료");
        }

        /// <summary>로컬 + 모든 피어에 VFX 브로드캐스트</summary>
        public static void PlayGlobal(string prefabName, Vector3 position, float lifetime = 3f)
        {
            if (string.IsNullOrEmpty(prefabName))
                return;

            if (ZRoutedRpc.instance == null)
                return;

            // Registration is attempted lazily here. If it still fails, the effect is dropped
            // without any error.
            if (!_rpcRegistered)
            {
                RegisterRpc();
            }

            if (!_rpcRegistered)
                return;

            // Sends to 0L, the target value ZRoutedRpc uses for everybody, so every peer runs the
            // RPC handler rather than a direct local Play call.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPlayVFX, prefabName, position, lifetime);
        }

        /// <summary>스케일이 적용된 VFX를 모든 피어에 브로드캐스트</summary>
        public static void PlayGlobalScaled(string prefabName, Vector3 position, float lifetime, float scale)
        {
            if (string.IsNullOrEmpty(prefabName))
                return;

            if (ZRoutedRpc.instance == null)
                return;

            if (!_rpcRegistered)
            {
                RegisterRpc();
            }

            if (!_rpcRegistered)
                return;

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPlayVFXScaled, prefabName, position, lifetime, scale);
        }

        /// <summary>특정 대상에 부착 VFX를 모든 피어에 브로드캐스트</summary>
        public static void PlayGlobalAttached(ZDOID targetId, string prefabName, float duration)
        {
            if (string.IsNullOrEmpty(prefabName))
                return;

            if (ZRoutedRpc.instance == null)
                return;

            if (!_rpcRegistered)
            {
                RegisterRpc();
            }

            if (!_rpcRegistered)
                return;

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPlayVFXAttached, targetId, prefabName, duration);
        }

        /// <summary>플레이어 강제 점프 (멀티플레이어 대상은 로컬에서만 실행 가능하므로 RPC)</summary>
        public static void ForceJumpPlayer(Player target, Vector3 velocity)
        {
            // Does nothing without a target, ZRoutedRpc or ZNet.
            if (target == null || ZRoutedRpc.instance == null || ZNet.instance == null)
                return;

            if (!_rpcRegistered)
            {
                RegisterRpc();
            }

            if (!_rpcRegistered)
                return;

            // 대상 피어 찾기
            var targetZdoid = target.GetZDOID();
            // If the m_peers value is missing or not a List of ZNetPeer, peer matching is skipped
            // and only the local check below applies.
            var peers = s_peersField?.GetValue(ZNet.instance) as List<ZNetPeer>;
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    // Peers are matched by comparing their character ZDOID with the target's
                    // ZDOID.
                    var peerZdoid = (ZDOID)(s_peerCharacterIdField?.GetValue(peer) ?? default(ZDOID));
                    if (peerZdoid != targetZdoid) continue;

                    var peerUid = (long)(s_peerUidField?.GetValue(peer) ?? 0L);
                    // Sends only to that peer's uid and stops, so the local fallback is not
                    // reached.
                    ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, RpcForceJump, velocity);
                    return;
                }
            }

            // 로컬 플레이어인 경우
            if (target == Player.m_localPlayer)
            {
                // Reached when no peer owns the target, e.g. the host's or a single player's own
                // character. Any other unmatched player gets no jump.
                s_forceJumpMethod?.Invoke(target, new object[] { velocity, true });
            }
        }

        /// <summary>씬 언로드 시 호출</summary>
        public static void ClearCache()
        {
            // The Destroyable entries are this manager's own persistent clones, not game prefabs.
            foreach (string name in _safeToDestroy)
                if (_cache.TryGetValue(name, out GameObject clone)) Object.Destroy(clone);
            // The loop above destroys only the persistent clones; other entries are scene prefabs
            // and are just dropped from the dictionary.
            _cache.Clear();
            _safeToDestroy.Clear();
            _initialized = false;
            // Clearing both flags lets Initialize and RegisterRpc run again for the next ZNetScene
            // and ZNet.
            _rpcRegistered = false;
            Plugin.Log.LogInfo($"[BossVFX] 캐시 초기화 완료 (씬 언로드)");
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Harmony 패치
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>ZNetScene.Awake 패치 - VFX 초기화</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class BossVFXManager_ZNetScene_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            Plugin.Log.LogInfo($"[BossVFX] ZNetScene.Awake PostFix fired");
            try
            {
                // The order matters: Initialize caches the raw vfx_GodExplosion first, then
                // RegisterAsDestroyable replaces that entry with its stripped clone.
                BossVFXManager.Initialize();
                // Returns early if the ZNet.Awake postfix has already registered the RPCs.
                BossVFXManager.RegisterRpc();
                // vfx_GodExplosion을 Destroyable로 등록
                BossVFXManager.RegisterAsDestroyable("vfx_GodExplosion");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] ZNetScene 초기화 실패: {ex.Message}");
            }
        }
    }

    /// <summary>ZNetScene.OnDestroy 패치 - 씬 언로드 시 캐시 정리</summary>
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    public static class BossVFXManager_ZNetScene_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Clearing here lets the next ZNetScene.Awake rebuild the cache from the new scene's
            // prefabs.
            BossVFXManager.ClearCache();
        }
    }

    /// <summary>ZNet.Awake 패치 - RPC 등록</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class BossVFXManager_ZNet_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            Plugin.Log.LogInfo($"[BossVFX] ZNet.Awake PostFix fired");
            try
            {
                // An exception here is logged rather than allowed to propagate out of ZNet.Awake.
                BossVFXManager.RegisterRpc();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossVFX] ZNet RPC 등록 실패: {ex.Message}");
            }
        }
    }
}
