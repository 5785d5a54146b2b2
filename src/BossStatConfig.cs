/*
 * Gives each boss three stat multipliers, bound into that boss's own config section, and collects
 * them in a lookup keyed by prefab name. Construction itself performs the binding, so the entries
 * exist only after BossStatConfig.Bind has run.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace bossadd
{
    public class BossStatEntry
    {
        public readonly string PrefabName;
        public readonly string DisplayName;
        /// <summary>
        /// The health multiplier ranges from 0.1 to 100. The two speed multipliers below are capped
        /// at 10.
        /// </summary>
        public ConfigEntry<float> HealthMultiplier { get; private set; }
        public ConfigEntry<float> MoveSpeedMultiplier { get; private set; }
        public ConfigEntry<float> AttackSpeedMultiplier { get; private set; }

        /// <summary>
        /// The key names are identical for every boss, and only sectionName keeps them apart. Order
        /// 10000–9980 places these entries above the boss-specific groups in each section.
        /// </summary>
        public BossStatEntry(string prefabName, string displayName, string sectionName, ConfigFile cfg)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            string section = sectionName;
            HealthMultiplier = cfg.Bind(section, "(Boss Stat) HealthMultiplier", 1f,
                new ConfigDescription(LocalizationManager.Desc("BossStat.Health"), new AcceptableValueRange<float>(0.1f, 100f),
                    new ConfigurationManagerAttributes { Order = 10000 }));
            MoveSpeedMultiplier = cfg.Bind(section, "(Boss Stat) MoveSpeedMultiplier", 1f,
                new ConfigDescription(LocalizationManager.Desc("BossStat.Speed"), new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 9990 }));
            AttackSpeedMultiplier = cfg.Bind(section, "(Boss Stat) AttackSpeedMultiplier", 1f,
                new ConfigDescription(LocalizationManager.Desc("BossStat.AttackFreq"), new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 9980 }));
        }
    }

    public static class BossStatConfig
    {
        /// <summary>
        /// Keyed by prefab name, such as "gd_king", not by section name such as "The Elder".
        /// </summary>
        public static readonly Dictionary<string, BossStatEntry> All = new Dictionary<string, BossStatEntry>();

        public static void Bind(ConfigFile cfg)
        {
            Register(new BossStatEntry("Eikthyr", "에이크쉬르", "Eikthyr", cfg));
            Register(new BossStatEntry("gd_king", "더 엘더", "The Elder", cfg));
            Register(new BossStatEntry("Bonemass", "본매스", "Bonemass", cfg));
            Register(new BossStatEntry("Dragon", "모더", "Moder", cfg));
            Register(new BossStatEntry("GoblinKing", "야글루스", "Yagluth", cfg));
            Register(new BossStatEntry("SeekerQueen", "더 퀸", "The Queen", cfg));
            Register(new BossStatEntry("Fader", "페이더", "Fader", cfg));
        }

        /// <summary>
        /// The indexer overwrites an existing key, so registering the same prefab twice keeps the
        /// later entry.
        /// </summary>
        private static void Register(BossStatEntry e) => All[e.PrefabName] = e;
    }
}
