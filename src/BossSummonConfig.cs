/*
 * Builds one BossConfig per boss and registers it in the static dictionary All, keyed by the boss
 * prefab name. The BossConfig constructor binds every setting into the given BepInEx ConfigFile
 * right away, so the section and key names it uses decide how the saved file is laid out.
 * BossSummonConfig.Bind must run with the plugin's ConfigFile before anything reads All.
 * Descriptions are looked up through LocalizationManager.Desc at bind time. The
 * ConfigurationManager display order of each entry is derived from the boss's orderBase, so
 * entries sort in a fixed order within a section.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace bossadd
{
    /// <summary>
    /// 보스별 소환 설정 클래스 (보스당 하나씩 생성)
    /// </summary>
    public class BossConfig
    {
        // ── 코드에서 참조하는 레이블/상수 (저장하지 않음) ──
        public readonly string PrefabName;
        /// <summary>
        /// DisplayName is held only in memory; the config section comes from the separate
        /// sectionName argument, so renaming this label does not move saved settings.
        /// </summary>
        public readonly string DisplayName;

        // ── (Summon) 기본 소환 설정 ──
        public ConfigEntry<bool> Enabled { get; private set; }
        /// <summary>
        /// TriggerMode defaults to Health, and both HealthStepCount and TimerInterval are bound
        /// whichever mode is chosen.
        /// </summary>
        public ConfigEntry<SummonTriggerMode> TriggerMode { get; private set; }
        /// <summary>
        /// BepInEx clamps values to the AcceptableValueRange given below, here 1 to 100, whether
        /// they are loaded from the file or set at runtime.
        /// </summary>
        public ConfigEntry<int> HealthStepCount { get; private set; }
        public ConfigEntry<float> TimerInterval { get; private set; }
        public ConfigEntry<string> SummonPrefab { get; private set; }
        public ConfigEntry<int> SummonCount { get; private set; }
        public ConfigEntry<int> SummonLevel { get; private set; }
        /// <summary>
        /// MaxTotal defaults to 20 for every boss, independent of defaultCount, and is limited to 1
        /// to 200.
        /// </summary>
        public ConfigEntry<int> MaxTotalSummons { get; private set; }
        public ConfigEntry<bool> UseCLLC { get; private set; }

        // ── (Special Summon) 광폭화 특수 소환 ──
        public ConfigEntry<bool> SpecialSummonEnabled { get; private set; }
        /// <summary>
        /// The allowed range of 1 to 99 excludes both 0 and 100; the default is 50.
        /// </summary>
        public ConfigEntry<float> SpecialSummonHealthThreshold { get; private set; }
        public ConfigEntry<string> SpecialSummonPrefab { get; private set; }
        public ConfigEntry<int> SpecialSummonCount { get; private set; }
        public ConfigEntry<int> SpecialSummonLevel { get; private set; }

        // ── (Summon) 공통 소환 동작 ──
        public ConfigEntry<float> SpawnRadius { get; private set; }
        /// <summary>
        /// SpawnDelay allows -1 to 10, and its default of -1 sits at the bottom edge of that range.
        /// </summary>
        public ConfigEntry<float> SpawnDelay { get; private set; }

        /// <summary>
        /// Default arguments only seed keys that are not yet in the file; values already saved win.
        /// Order is derived from orderBase, e.g. with 6000: Enabled 6000, TriggerMode 5990, down
        /// through UseCLLC 5920, then the special entries 5800 to 5760, then SpawnRadius 5750 and
        /// SpawnDelay 5740.
        /// </summary>
        public BossConfig(string prefabName, string displayName, string sectionName,
            ConfigFile cfg, string defaultPrefab,
            int defaultCount = 2, int defaultLevel = 1,
            string specialPrefab = "", int specialCount = 1, int specialLevel = 3,
            int orderBase = 2000)
        {
            PrefabName = prefabName;
            DisplayName = displayName;

            // Every entry of one boss shares this section. Keys are told apart by their "(Summon)"
            // or "(Special Summon)" prefix.
            var s = sectionName;

            // ── (Summon) ──
            Enabled = cfg.Bind(s, "(Summon) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = orderBase }));

            TriggerMode = cfg.Bind(s, "(Summon) TriggerMode", SummonTriggerMode.Health,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.TriggerMode"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 10 }));

            HealthStepCount = cfg.Bind(s, "(Summon) HealthStepCount", 5,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.HealthStepCount"),
                    new AcceptableValueRange<int>(1, 100),
                    new ConfigurationManagerAttributes { Order = orderBase - 20 }));

            TimerInterval = cfg.Bind(s, "(Summon) TimerInterval", 30f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.TimerInterval"),
                    new AcceptableValueRange<float>(1f, 3600f),
                    new ConfigurationManagerAttributes { Order = orderBase - 30 }));

            SummonPrefab = cfg.Bind(s, "(Summon) Prefab", defaultPrefab,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Prefab"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 40 }));

            SummonCount = cfg.Bind(s, "(Summon) Count", defaultCount,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Count"),
                    new AcceptableValueRange<int>(1, 50),
                    new ConfigurationManagerAttributes { Order = orderBase - 50 }));

            SummonLevel = cfg.Bind(s, "(Summon) Level", defaultLevel,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Level"),
                    new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = orderBase - 60 }));

            MaxTotalSummons = cfg.Bind(s, "(Summon) MaxTotal", 20,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.MaxTotal"),
                    new AcceptableValueRange<int>(1, 200),
                    new ConfigurationManagerAttributes { Order = orderBase - 70 }));

            UseCLLC = cfg.Bind(s, "(Summon) UseCLLC", false,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.UseCLLC"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 80 }));

            // ── (Special Summon) ──
            SpecialSummonEnabled = cfg.Bind(s, "(Special Summon) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialEnabled"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 200 }));

            SpecialSummonHealthThreshold = cfg.Bind(s, "(Special Summon) HPThreshold", 50f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialHPThreshold"),
                    new AcceptableValueRange<float>(1f, 99f),
                    new ConfigurationManagerAttributes { Order = orderBase - 210 }));

            // A null or empty specialPrefab falls back to defaultPrefab. For example, a boss
            // registered without a special prefab gets its normal minion as the special summon.
            SpecialSummonPrefab = cfg.Bind(s, "(Special Summon) Prefab",
                string.IsNullOrEmpty(specialPrefab) ? defaultPrefab : specialPrefab,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialPrefab"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 220 }));

            SpecialSummonCount = cfg.Bind(s, "(Special Summon) Count", specialCount,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialCount"),
                    new AcceptableValueRange<int>(1, 10),
                    new ConfigurationManagerAttributes { Order = orderBase - 230 }));

            SpecialSummonLevel = cfg.Bind(s, "(Special Summon) Level", specialLevel,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialLevel"),
                    new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = orderBase - 240 }));

            // SpawnRadius and SpawnDelay carry the "(Summon)" prefix, but their order offsets of
            // -250 and -260 sort them after the special entries.
            SpawnRadius = cfg.Bind(s, "(Summon) SpawnRadius", 8f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpawnRadius"),
                    new AcceptableValueRange<float>(2f, 30f),
                    new ConfigurationManagerAttributes { Order = orderBase - 250 }));

            SpawnDelay = cfg.Bind(s, "(Summon) SpawnDelay", -1f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpawnDelay"),
                    new AcceptableValueRange<float>(-1f, 10f),
                    new ConfigurationManagerAttributes { Order = orderBase - 260 }));
        }
    }

    /// <summary>
    /// 보스별 소환 설정 등록 (신규 보스 추가 시 여기에 추가)
    /// </summary>
    public static class BossSummonConfig
    {
        /// <summary>
        /// Uses the default case-sensitive string comparer, so lookups must match the prefab name
        /// exactly, e.g. "gd_king".
        /// </summary>
        public static readonly Dictionary<string, BossConfig> All = new Dictionary<string, BossConfig>();

        /// <summary>
        /// Each boss gets its own section, so shared orderBase values such as 5000 for Yagluth and
        /// The Queen only affect sorting inside each section. Fader uses Charred_Melee for both the
        /// normal and the special summon, with different counts and levels.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // 더 엘더 — 기본: 그레이드워프 엘리트 X2 | 특수(광폭화): 트롤 X1
            Register(new BossConfig("gd_king", "더 엘더", "The Elder", cfg,
                defaultPrefab: "Greydwarf_Elite", defaultCount: 2, defaultLevel: 1,
                specialPrefab: "Troll", specialCount: 1, specialLevel: 3, orderBase: 6000));

            // 본매스 — 기본: 해골 X3 | 특수(광폭화): 드로거스 엘리트 X1
            Register(new BossConfig("Bonemass", "본매스", "Bonemass", cfg,
                defaultPrefab: "Skeleton", defaultCount: 3, defaultLevel: 1,
                specialPrefab: "Draugr_Elite", specialCount: 1, specialLevel: 3, orderBase: 3000));

            // 모더 — 기본: 용의 새끼 X2 | 특수(광폭화): 스톤 골렘 X1
            Register(new BossConfig("Dragon", "모더", "Moder", cfg,
                defaultPrefab: "Hatchling", defaultCount: 2, defaultLevel: 1,
                specialPrefab: "StoneGolem", specialCount: 1, specialLevel: 3, orderBase: 2000));

            // 야글루스 — 기본: 고블린 X3 | 특수(광폭화): 고블린 브루트 X1
            Register(new BossConfig("GoblinKing", "야글루스", "Yagluth", cfg,
                defaultPrefab: "Goblin", defaultCount: 3, defaultLevel: 1,
                specialPrefab: "GoblinBrute", specialCount: 1, specialLevel: 3, orderBase: 5000));

            // 더 퀸 — 기본: 시커 X2 | 특수(광폭화): 시커 브루트 X1
            Register(new BossConfig("SeekerQueen", "더 퀸", "The Queen", cfg,
                defaultPrefab: "Seeker", defaultCount: 2, defaultLevel: 1,
                specialPrefab: "SeekerBrute", specialCount: 1, specialLevel: 3, orderBase: 5000));

            // 페이더 — 기본: 숯 근접 X2 | 특수(광폭화): 숯 근접 X1
            Register(new BossConfig("Fader", "페이더", "Fader", cfg,
                defaultPrefab: "Charred_Melee", defaultCount: 2, defaultLevel: 1,
                specialPrefab: "Charred_Melee", specialCount: 1, specialLevel: 3, orderBase: 9000));
        }

        /// <summary>
        /// Uses indexer assignment rather than Add, so registering a second config with the same
        /// PrefabName replaces the first instead of throwing.
        /// </summary>
        private static void Register(BossConfig c) => All[c.PrefabName] = c;
    }
}
