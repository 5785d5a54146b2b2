/*
 * Acts as the plugin entry point that wires every boss feature together. Awake starts localization
 * before any config binding, because each config description is fetched through
 * LocalizationManager.Desc. It then binds every boss's settings, applies the Harmony patch classes
 * one by one, and initializes the Yagluth handlers. Update drives each per-frame handler through
 * SafeTick, and LateUpdate runs the beam handler after all Update work in the frame. CheckRespawn
 * keeps the public SummonBlocked flag in step with the local player's death and respawn.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using bossadd.Patches;

namespace bossadd
{
    [BepInPlugin("bossadd", "BossAdd", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake, so it is null for any code that runs before the plugin wakes.
        /// </summary>
        public static ManualLogSource Log;
        public static Plugin Instance { get; private set; }

        /// <summary>
        /// Set on the first frame the local player is seen dead, and cleared by CheckRespawn three
        /// seconds after respawn.
        /// </summary>
        public static bool SummonBlocked = false;
        /// <summary>
        /// Remembers the previous frame's death state, so that death and respawn are acted on only
        /// once, on the frame they change.
        /// </summary>
        private bool _playerWasDead;
        /// <summary>
        /// Game time at which SummonBlocked is lifted; zero means no release is pending.
        /// </summary>
        private float _unblockTime;

        /// <summary>
        /// Names of handlers that have already logged an exception. It is static and never cleared,
        /// so each name logs at most once per session.
        /// </summary>
        private static readonly HashSet<string> _tickErrorLogged = new HashSet<string>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            LogBuildInfo();
            // Must come before the Bind calls below, since every ConfigDescription text is built
            // through LocalizationManager.Desc.
            LocalizationManager.Init();
            HPThresholdLatchConfig.Bind(Config);
            BossStatConfig.Bind(Config);
            EikthyrSummonConfig.Bind(Config);
            BossSummonConfig.Bind(Config);
            TheElderConfig.Bind(Config);
            BonemassConfig.Bind(Config);
            ModerConfig.Bind(Config);
            YagluthConfig.Bind(Config);
            QueenConfig.Bind(Config);
            ApplyHarmonyPatchesIsolated();
            YagluthForcedPatternHandler.Init();
            YagluthHeadPatternHandler.Init();
            YagluthCurseIconTintPatch.Init();
            Log.LogInfo("BossAdd loaded.");
        }

        /// <summary>
        /// Patches each class inside its own try, so a class that throws leaves only its own
        /// feature unpatched and the loop continues. Afterwards it logs the success and failure
        /// counts.
        /// </summary>
        private void ApplyHarmonyPatchesIsolated()
        {
            var harmony = new Harmony("bossadd");
            int ok = 0, fail = 0;
            // Picks only types that declare [HarmonyPatch] themselves (inherit is false); all
            // other types in the assembly are skipped.
            foreach (var t in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()).Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                try
                {
                    harmony.CreateClassProcessor(t).Patch();
                    ok++;
                }
                catch (Exception ex)
                {
                    fail++;
                    Log.LogError("[BossAdd:패치실패] '" + t.FullName + "' 패치 적용 실패 — 이 기능만 비활성화된 채로 나머지는 계속 진행됨. " + ex);
                }
            }
            Log.LogInfo("[BossAdd:패치요약] 성공 " + ok + "개 / 실패 " + fail + "개");
        }

        /// <summary>
        /// Logs the DLL's last write time and the first four MD5 bytes as eight hex digits; for
        /// example, 'AB-CD-EF-01' becomes 'ABCDEF01'. Any I/O error is downgraded to a warning, so
        /// Awake goes on.
        /// </summary>
        private void LogBuildInfo()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                DateTime modified = File.GetLastWriteTime(path);
                string md5Prefix;
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    md5Prefix = BitConverter.ToString(md5.ComputeHash(stream), 0, 4).Replace("-", "");
                }
                Log.LogInfo(string.Format("[BossAdd:빌드정보] dll 수정시각={0:yyyy-MM-dd HH:mm:ss}, ", modified) + "md5앞8자리=" + md5Prefix);
            }
            catch (Exception ex)
            {
                Log.LogWarning("[BossAdd:빌드정보] 확인 실패 — " + ex.Message);
            }
        }

        /// <summary>
        /// The handlers run in this fixed order every frame. CheckRespawn comes last, so a change
        /// to SummonBlocked is first seen by the handlers on the next frame.
        /// </summary>
        private void Update()
        {
            SafeTick("EikthyrTimerSummonHandler", EikthyrTimerSummonHandler.Tick);
            SafeTick("BossTimerSummonHandler", BossTimerSummonHandler.Tick);
            SafeTick("TheElderRockThrowHandler", TheElderRockThrowHandler.Tick);
            SafeTick("ModerAirBreathHandler", ModerAirBreathHandler.Tick);
            SafeTick("DragonGroundBreathHandler", DragonGroundBreathHandler.Tick);
            SafeTick("DragonFearMeleeKitingHandler", DragonFearMeleeKitingHandler.Tick);
            SafeTick("BossHpThresholdMessageHandler", BossHpThresholdMessageHandler.Tick);
            SafeTick("YagluthForcedPatternHandler", YagluthForcedPatternHandler.Tick);
            SafeTick("YagluthHeadBehaviorHandler", YagluthHeadBehaviorHandler.Tick);
            SafeTick("QueenBroodTimerHandler", QueenBroodTimerHandler.Tick);
            SafeTick("QueenPoisonZoneHandler", QueenPoisonZoneHandler.Tick);
            SafeTick("BonemassSplitState.TickOrphanCheck", BonemassSplitState.TickOrphanCheck);
            SafeTick("BonemassMiniLeashHandler", BonemassMiniLeashHandler.Tick);
            SafeTick(nameof(CheckRespawn), CheckRespawn);
        }

        /// <summary>
        /// Unity calls LateUpdate after every Update in the frame, so the beam handler sees this
        /// frame's positions and state.
        /// </summary>
        private void LateUpdate()
        {
            SafeTick("YagluthBeamHandler.LateTick", YagluthBeamHandler.LateTick);
        }

        /// <summary>
        /// Swallows any exception from tick. HashSet.Add returns false for a name already stored,
        /// so a handler that fails every frame logs one error and is still called on each later
        /// frame.
        /// </summary>
        private static void SafeTick(string name, System.Action tick)
        {
            try
            {
                tick();
            }
            catch (Exception ex)
            {
                if (_tickErrorLogged.Add(name))
                {
                    Log.LogError("[BossAdd:Tick오류] '" + name + "' 핸들러에서 예외 발생 — 이 핸들러는 " +
                                 string.Format("계속 실패할 수 있으나 추가 로그는 세션당 1회로 생략됨. {0}", ex));
                }
            }
        }

        /// <summary>
        /// Detects death and respawn edges. On respawn it despawns summons and schedules the
        /// release; for example, a respawn at Time.time 100 sets _unblockTime to 103. The first
        /// frame at or after 103 then clears the flag and resets the time to zero.
        /// </summary>
        private void CheckRespawn()
        {
            // With no local player, for example in menus or while loading, the stored state is
            // kept unchanged.
            if (Player.m_localPlayer == null) return;
            var player = Player.m_localPlayer;
            if (player.IsDead())
            {
                if (!_playerWasDead)
                {
                    _playerWasDead = true;
                    SummonBlocked = true;
                    // A release still pending from a respawn less than three seconds ago is
                    // dropped, so the flag stays set while the player is dead.
                    _unblockTime = 0;
                    Log.LogInfo("[EikthyrSummon] 플레이어 사망 → 소환 차단 시작");
                }
            }
            else
            {
                if (_playerWasDead)
                {
                    _playerWasDead = false;
                    // Summons are removed at the moment of respawn, before the three-second
                    // countdown begins.
                    EikthyrSummonHelper.DespawnSummons("플레이어 리스폰");
                    _unblockTime = UnityEngine.Time.time + 3f;
                    Log.LogInfo("[EikthyrSummon] 플레이어 리스폰 → 3초 후 소환 재개 예정");
                }
            }
            // The _unblockTime > 0 test keeps the flag set while the player is dead, since no
            // release is scheduled until a respawn is seen.
            if (SummonBlocked && _unblockTime > 0 && UnityEngine.Time.time >= _unblockTime)
            {
                SummonBlocked = false;
                _unblockTime = 0;
                Log.LogInfo("[EikthyrSummon] 소환 차단 해제 — 전투 재개");
            }
        }
    }
}
