/*
 * Declares every configurable setting for The Queen and binds them all under the "The Queen"
 * section of the BepInEx config file. The settings form four groups: a moving poison field,
 * summons tied to a breath visual-effect trigger, summons at health steps, and summons on a
 * repeating timer. Bind must run once, after LocalizationManager is initialized, because each
 * description is looked up by a key such as "Queen.PoisonField.Radius". Before Bind runs, every
 * property is null. The Order values give each group its own block, so the groups appear as blocks
 * in the configuration manager.
 */
using BepInEx.Configuration;

namespace bossadd
{
    public static class QueenConfig
    {
        /// <summary>
        /// Health-step summon settings. The properties have private setters, so only Bind assigns
        /// them.
        /// </summary>
        public static ConfigEntry<bool> BroodHPEnabled { get; private set; }
        public static ConfigEntry<float> BroodHPStep { get; private set; }
        public static ConfigEntry<int> BroodHPCount { get; private set; }
        public static ConfigEntry<int> BroodHPLevel { get; private set; }
        public static ConfigEntry<float> BroodHPScale { get; private set; }
        public static ConfigEntry<string> BroodHPPrefab { get; private set; }
        public static ConfigEntry<string> BroodHPVFX { get; private set; }
        public static ConfigEntry<string> BroodHPMessage { get; private set; }

        /// <summary>
        /// Timer summon settings, bound in their own Order block starting at 6000.
        /// </summary>
        public static ConfigEntry<bool> BroodTimerEnabled { get; private set; }
        public static ConfigEntry<float> BroodTimerInterval { get; private set; }
        public static ConfigEntry<int> BroodTimerCount { get; private set; }
        public static ConfigEntry<int> BroodTimerLevel { get; private set; }
        public static ConfigEntry<float> BroodTimerScale { get; private set; }
        public static ConfigEntry<string> BroodTimerPrefab { get; private set; }
        public static ConfigEntry<string> BroodTimerVFX { get; private set; }

        /// <summary>
        /// Breath summon settings, bound in the Order block starting at 8000.
        /// </summary>
        public static ConfigEntry<bool> BreathSummonEnabled { get; private set; }
        public static ConfigEntry<string> BreathSummonVFXTrigger { get; private set; }
        public static ConfigEntry<float> BreathSummonChance { get; private set; }
        public static ConfigEntry<string> BreathSummonPrefab { get; private set; }
        public static ConfigEntry<int> BreathSummonCount { get; private set; }
        public static ConfigEntry<int> BreathSummonLevel { get; private set; }
        public static ConfigEntry<float> BreathSummonScale { get; private set; }
        public static ConfigEntry<string> BreathSummonVFX { get; private set; }
        public static ConfigEntry<bool> BreathSummonDebugScan { get; private set; }

        /// <summary>
        /// Poison field settings, bound first, with the highest Order values of this file's groups.
        /// </summary>
        public static ConfigEntry<bool> PoisonEnabled { get; private set; }
        public static ConfigEntry<float> PoisonMoveInterval { get; private set; }
        public static ConfigEntry<float> PoisonDuration { get; private set; }
        public static ConfigEntry<float> PoisonRadius { get; private set; }
        public static ConfigEntry<float> PoisonDamagePerTick { get; private set; }
        public static ConfigEntry<float> PoisonTickInterval { get; private set; }
        public static ConfigEntry<int> PoisonMaxZones { get; private set; }
        public static ConfigEntry<string> PoisonVFX { get; private set; }
        public static ConfigEntry<float> PoisonVFXScale { get; private set; }

        /// <summary>
        /// Each entry is keyed by section and key name. Renaming a key string makes BepInEx treat
        /// it as a new entry with its default value, and any value a user saved under the old name
        /// is left behind. Order drops by 10 within a group and by 1000 between groups, so the
        /// groups list as poison (9000), breath (8000), HP (7000) and timer (6000). In the same
        /// section, the boss stat entries at 10000 sit above all of them.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Boolean switch with no acceptable-value list; its description key follows the
            // "Queen.PoisonField.*" pattern.
            PoisonEnabled = cfg.Bind(
                "The Queen",
                "(Poison Field) Enabled",
                true,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 9000 }));

            // Default 10. AcceptableValueRange bounds it to 1–120, and BepInEx clamps out-of-range
            // values into that range.
            PoisonMoveInterval = cfg.Bind(
                "The Queen",
                "(Poison Field) MoveInterval",
                10f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.MoveInterval"),
                    new AcceptableValueRange<float>(1f, 120f),
                    new ConfigurationManagerAttributes { Order = 8990 }));

            // Default 20, bounded 1–300. With the defaults, Duration is twice MoveInterval.
            PoisonDuration = cfg.Bind(
                "The Queen",
                "(Poison Field) Duration",
                20f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.Duration"),
                    new AcceptableValueRange<float>(1f, 300f),
                    new ConfigurationManagerAttributes { Order = 8980 }));

            // Default 6, bounded 1–50.
            PoisonRadius = cfg.Bind(
                "The Queen",
                "(Poison Field) Radius",
                6f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.Radius"),
                    new AcceptableValueRange<float>(1f, 50f),
                    new ConfigurationManagerAttributes { Order = 8970 }));

            // Default 5. The lower bound is 0, unlike most other float settings here, so zero is
            // accepted.
            PoisonDamagePerTick = cfg.Bind(
                "The Queen",
                "(Poison Field) DamagePerTick",
                5f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.DamagePerTick"),
                    new AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 8960 }));

            // Default 1, bounded 0.5–10, so this value is never zero.
            PoisonTickInterval = cfg.Bind(
                "The Queen",
                "(Poison Field) TickInterval",
                1f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.TickInterval"),
                    new AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 8950 }));

            // Integer setting, default 5, bounded 1–20, so at least one is always allowed.
            PoisonMaxZones = cfg.Bind(
                "The Queen",
                "(Poison Field) MaxZones",
                5,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.MaxZones"),
                    new AcceptableValueRange<int>(1, 20),
                    new ConfigurationManagerAttributes { Order = 8940 }));

            // Free-text string with no acceptable-value list, so any text is stored as entered.
            PoisonVFX = cfg.Bind(
                "The Queen",
                "(Poison Field) VFX",
                "",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.VFX"),
                    null,
                    new ConfigurationManagerAttributes { Order = 8930 }));

            // Default 2, bounded 0.1–20.
            PoisonVFXScale = cfg.Bind(
                "The Queen",
                "(Poison Field) VFXScale",
                2f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.PoisonField.VFXScale"),
                    new AcceptableValueRange<float>(0.1f, 20f),
                    new ConfigurationManagerAttributes { Order = 8920 }));

            // Opens the breath summon block at Order 8000. The key prefix "(Breath Summon)" groups
            // its keys by name inside the shared section.
            BreathSummonEnabled = cfg.Bind(
                "The Queen",
                "(Breath Summon) Enabled",
                true,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 8000 }));

            // Free-text trigger string, unvalidated by BepInEx, bound just below the Enabled
            // switch.
            BreathSummonVFXTrigger = cfg.Bind(
                "The Queen",
                "(Breath Summon) VFXTrigger",
                "",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.VFXTrigger"),
                    null,
                    new ConfigurationManagerAttributes { Order = 7990 }));

            // Default 50, bounded 0–100 inclusive, so both ends of the range are allowed.
            BreathSummonChance = cfg.Bind(
                "The Queen",
                "(Breath Summon) Chance",
                50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.Chance"),
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 7980 }));

            // Defaults to "SeekerBrute"; the name is stored as text and not checked against
            // anything at bind time.
            BreathSummonPrefab = cfg.Bind(
                "The Queen",
                "(Breath Summon) Prefab",
                "SeekerBrute",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.Prefab"),
                    null,
                    new ConfigurationManagerAttributes { Order = 7970 }));

            // Default 1, bounded 1–10. This group's count ceiling is lower than the 20 used by the
            // HP and timer groups.
            BreathSummonCount = cfg.Bind(
                "The Queen",
                "(Breath Summon) Count",
                1,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.Count"),
                    new AcceptableValueRange<int>(1, 10),
                    new ConfigurationManagerAttributes { Order = 7960 }));

            // Default 1, bounded 1–5, the same level range as the other two summon groups.
            BreathSummonLevel = cfg.Bind(
                "The Queen",
                "(Breath Summon) Level",
                1,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.Level"),
                    new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = 7950 }));

            // Default 1, bounded 0.1–5, matching the other summon Scale settings.
            BreathSummonScale = cfg.Bind(
                "The Queen",
                "(Breath Summon) Scale",
                1f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.Scale"),
                    new AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 7940 }));

            // Free-text string with no range, like the other VFX settings.
            BreathSummonVFX = cfg.Bind(
                "The Queen",
                "(Breath Summon) VFX",
                "",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.VFX"),
                    null,
                    new ConfigurationManagerAttributes { Order = 7930 }));

            // Defaults to false. It is the last entry of the breath block, at Order 7920.
            BreathSummonDebugScan = cfg.Bind(
                "The Queen",
                "(Breath Summon) DebugScan",
                false,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.BreathSummon.DebugScan"),
                    null,
                    new ConfigurationManagerAttributes { Order = 7920 }));

            // Opens the HP summon block at Order 7000. Its description keys use the
            // "Queen.HPSummon.*" pattern, while its properties carry the BroodHP prefix.
            BroodHPEnabled = cfg.Bind(
                "The Queen",
                "(HP Summon) Enabled",
                true,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 7000 }));

            // Default 25, bounded 1–99, so the value can never be 0 or 100.
            BroodHPStep = cfg.Bind(
                "The Queen",
                "(HP Summon) HPStep",
                25f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.HPStep"),
                    new AcceptableValueRange<float>(1f, 99f),
                    new ConfigurationManagerAttributes { Order = 6990 }));

            // Default 3, bounded 1–20.
            BroodHPCount = cfg.Bind(
                "The Queen",
                "(HP Summon) Count",
                3,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.Count"),
                    new AcceptableValueRange<int>(1, 20),
                    new ConfigurationManagerAttributes { Order = 6980 }));

            // Default 1, bounded 1–5.
            BroodHPLevel = cfg.Bind(
                "The Queen",
                "(HP Summon) Level",
                1,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.Level"),
                    new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = 6970 }));

            // Default 1, bounded 0.1–5.
            BroodHPScale = cfg.Bind(
                "The Queen",
                "(HP Summon) Scale",
                1f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.Scale"),
                    new AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 6960 }));

            // Defaults to "Seeker", the same default as the timer group's prefab.
            BroodHPPrefab = cfg.Bind(
                "The Queen",
                "(HP Summon) Prefab",
                "Seeker",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.Prefab"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6950 }));

            // Free-text string with no range.
            BroodHPVFX = cfg.Bind(
                "The Queen",
                "(HP Summon) VFX",
                "",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.VFX"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6940 }));

            // The stored key is "PhaseMessage" while the property is BroodHPMessage. Its default
            // is an English sentence, stored as entered.
            BroodHPMessage = cfg.Bind(
                "The Queen",
                "(HP Summon) PhaseMessage",
                "The Queen calls her brood!",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.HPSummon.PhaseMessage"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6930 }));

            // Opens the timer summon block at Order 6000. Its description keys use the
            // "Queen.TimerSummon.*" pattern.
            BroodTimerEnabled = cfg.Bind(
                "The Queen",
                "(Timer Summon) Enabled",
                true,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.TimerSummon.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6000 }));

            // Default 30, bounded 5–600. It has the highest lower bound of any float setting in
            // this file.
            BroodTimerInterval = cfg.Bind(
                "The Queen",
                "(Timer Summon) Interval",
                30f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.TimerSummon.Interval"),
                    new AcceptableValueRange<float>(5f, 600f),
                    new ConfigurationManagerAttributes { Order = 5990 }));

            // Default 2, bounded 1–20.
            BroodTimerCount = cfg.Bind(
                "The Queen",
                "(Timer Summon) Count",
                2,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.TimerSummon.Count"),
                    new AcceptableValueRange<int>(1, 20),
                    new ConfigurationManagerAttributes { Order = 5980 }));

            // Default 1, bounded 1–5.
            BroodTimerLevel = cfg.Bind(
                "The Queen",
                "(Timer Summon) Level",
                1,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.TimerSummon.Level"),
                    new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = 5970 }));

            // Default 1, bounded 0.1–5.
            BroodTimerScale = cfg.Bind(
                "The Queen",
                "(Timer Summon) Scale",
                1f,
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.TimerSummon.Scale"),
                    new AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 5960 }));

            // Defaults to "Seeker".
            BroodTimerPrefab = cfg.Bind(
                "The Queen",
                "(Timer Summon) Prefab",
                "Seeker",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.TimerSummon.Prefab"),
                    null,
                    new ConfigurationManagerAttributes { Order = 5950 }));

            // Free-text string, the final entry, at Order 5940.
            BroodTimerVFX = cfg.Bind(
                "The Queen",
                "(Timer Summon) VFX",
                "",
                new ConfigDescription(
                    LocalizationManager.Desc("Queen.TimerSummon.VFX"),
                    null,
                    new ConfigurationManagerAttributes { Order = 5940 }));
        }
    }
}
