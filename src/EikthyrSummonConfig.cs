/*
 * Declares every tunable setting of the boss fight as a BepInEx ConfigEntry and registers all of
 * them in one call. Each property starts as null and is only filled when Bind runs against the
 * plugin's ConfigFile, so Bind has to be called before any code reads a .Value. Every entry sits
 * in the single "Eikthyr" section and is keyed by a "(Group) Name" string. Each one gets its
 * description text from LocalizationManager.Desc and a ConfigurationManager Order. Numeric entries
 * also carry an AcceptableValueRange that BepInEx uses to clamp loaded and edited values.
 */
using BepInEx.Configuration;

namespace bossadd;

/// <summary>
/// The class is static, so every reader in the process shares one set of entries, and a later Bind
/// call reassigns every property.
/// </summary>
public static class EikthyrSummonConfig
{
    // Horn Attack
    public static ConfigEntry<bool> HornLaunchEnabled { get; private set; } = null!;
    /// <summary>
    /// The range of this horn threshold reaches 100, while the lightning and special-summon
    /// thresholds stop at 99.
    /// </summary>
    public static ConfigEntry<float> HornLaunchHealthThreshold { get; private set; } = null!;
    /// <summary>
    /// The animation name is free text with no accepted-value list, so any string in the config
    /// file is taken as it stands.
    /// </summary>
    public static ConfigEntry<string> HornLaunchAnimName { get; private set; } = null!;
    /// <summary>
    /// The two launch forces are bound separately and each is clamped to 0–100, with defaults of 15
    /// horizontal and 12 vertical. A file value of 120 loads as 100.
    /// </summary>
    public static ConfigEntry<float> HornLaunchHorizontalForce { get; private set; } = null!;
    public static ConfigEntry<float> HornLaunchVerticalForce { get; private set; } = null!;
    /// <summary>
    /// This is a chance on a 0–100 scale, and its default of 100 is the top of that range.
    /// </summary>
    public static ConfigEntry<float> HornLaunchProcChance { get; private set; } = null!;
    /// <summary>
    /// This is a plain bool with no range, defaulting to false.
    /// </summary>
    public static ConfigEntry<bool> HornLaunchAffectsBlocking { get; private set; } = null!;

    // Phase 2
    public static ConfigEntry<bool> Phase2Enabled { get; private set; } = null!;
    /// <summary>
    /// It is stored under the "(Lightning) HPThreshold" key, and Phase2Enabled under "(Lightning)
    /// Enabled", so both appear with the lightning settings rather than in a group of their own.
    /// The range is 1–99 with a default of 50.
    /// </summary>
    public static ConfigEntry<float> Phase2HealthThreshold { get; private set; } = null!;

    // Stomp / Lightning
    public static ConfigEntry<string> StompAnimName { get; private set; } = null!;
    /// <summary>
    /// This chance uses the same 0–100 scale as the horn chance but defaults to 50.
    /// </summary>
    public static ConfigEntry<float> LightningProcChance { get; private set; } = null!;
    /// <summary>
    /// The count is clamped to 1–20, so a file value of 0 loads as 1.
    /// </summary>
    public static ConfigEntry<int> LightningCount { get; private set; } = null!;
    /// <summary>
    /// The four damage entries are bound one per damage type, each clamped to 0–1000. By default
    /// only DamageLightning is non-zero at 50; blunt, slash and pierce start at 0.
    /// </summary>
    public static ConfigEntry<float> LightningDamageBlunt { get; private set; } = null!;
    public static ConfigEntry<float> LightningDamageSlash { get; private set; } = null!;
    public static ConfigEntry<float> LightningDamagePierce { get; private set; } = null!;
    public static ConfigEntry<float> LightningDamageLightning { get; private set; } = null!;
    /// <summary>
    /// The push force accepts 0–200, twice the upper bound of the horn forces.
    /// </summary>
    public static ConfigEntry<float> LightningPushForce { get; private set; } = null!;
    /// <summary>
    /// The delay is clamped to 0–5, with a default of 0.8.
    /// </summary>
    public static ConfigEntry<float> LightningStartDelay { get; private set; } = null!;
    /// <summary>
    /// The radius is clamped to 0–49, with a default of 10.
    /// </summary>
    public static ConfigEntry<float> LightningSafeZoneRadius { get; private set; } = null!;
    /// <summary>
    /// The duration is clamped to 0–30, with a default of 4.
    /// </summary>
    public static ConfigEntry<float> LightningDotDuration { get; private set; } = null!;
    /// <summary>
    /// Bind clamps the minimum and maximum independently to 0–100, with defaults of 1 and 5, and
    /// does not relate either one to the other.
    /// </summary>
    public static ConfigEntry<float> LightningDotMinDamage { get; private set; } = null!;
    public static ConfigEntry<float> LightningDotMaxDamage { get; private set; } = null!;

    // Summon
    public static ConfigEntry<bool> Enabled { get; private set; } = null!;
    /// <summary>
    /// This is an enum entry, which BepInEx writes to the file by member name. Its default is the
    /// Both member.
    /// </summary>
    public static ConfigEntry<SummonTriggerMode> TriggerMode { get; private set; } = null!;
    /// <summary>
    /// The step count is clamped to 1–100 with a default of 10, so a 0 in the file is raised to 1.
    /// </summary>
    public static ConfigEntry<int> HealthStepCount { get; private set; } = null!;
    /// <summary>
    /// The interval is clamped to 1–3600 with a default of 30.
    /// </summary>
    public static ConfigEntry<float> TimerInterval { get; private set; } = null!;
    /// <summary>
    /// The prefab name is free text with no validation in this class, and it defaults to "Troll",
    /// the same as the special wave's prefab.
    /// </summary>
    public static ConfigEntry<string> SummonPrefab { get; private set; } = null!;
    /// <summary>
    /// The per-wave count is clamped to 1–50 with a default of 2.
    /// </summary>
    public static ConfigEntry<int> SummonCount { get; private set; } = null!;
    /// <summary>
    /// The level is clamped to 1–5 with a default of 1.
    /// </summary>
    public static ConfigEntry<int> SummonLevel { get; private set; } = null!;
    /// <summary>
    /// The cap is clamped to 1–200. Its default of 20 is ten times the default Count of 2.
    /// </summary>
    public static ConfigEntry<int> MaxTotalSummons { get; private set; } = null!;
    /// <summary>
    /// UseCLLC is a plain bool defaulting to false.
    /// </summary>
    public static ConfigEntry<bool> UseCLLC { get; private set; } = null!;

    /// <summary>
    /// The special-wave entries mirror the normal summon ones with their own limits. The count is
    /// 1–10 instead of 1–50, and the default level is 3 instead of 1.
    /// </summary>
    public static ConfigEntry<bool> SpecialSummonEnabled { get; private set; } = null!;
    /// <summary>
    /// The range is 1–99, and the default of 50 matches the default lightning threshold.
    /// </summary>
    public static ConfigEntry<float> SpecialSummonHealthThreshold { get; private set; } = null!;
    public static ConfigEntry<string> SpecialSummonPrefab { get; private set; } = null!;
    public static ConfigEntry<int> SpecialSummonCount { get; private set; } = null!;
    public static ConfigEntry<int> SpecialSummonLevel { get; private set; } = null!;
    /// <summary>
    /// This is a free-text prefab name with the default "vfx_GodExplosion"; nothing here checks
    /// that it exists.
    /// </summary>
    public static ConfigEntry<string> SpecialSummonVfxPrefab { get; private set; } = null!;

    // Phase message
    public static ConfigEntry<string> PhaseMessage { get; private set; } = null!;
    /// <summary>
    /// The range is 1–100 with a default of 50. Unlike the lightning and special thresholds, this
    /// range allows 100.
    /// </summary>
    public static ConfigEntry<float> PhaseMessageHP { get; private set; } = null!;

    /// <summary>
    /// Bind registers each entry in turn and stores the returned ConfigEntry in its property.
    /// BepInEx matches saved values by section and key, so renaming a key string leaves the old
    /// value behind in the file and the new key starts from its default. Group Order values start
    /// at 9000, 8000, 7000, 6800 and 6000 and fall by 10 per entry. ConfigurationManager lists
    /// higher Order first, so entries appear in the sequence written here.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // Horn Attack
        HornLaunchEnabled = cfg.Bind("Eikthyr",
            "(Horn Attack) Enabled",
            true,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.Enabled"),
                null, new ConfigurationManagerAttributes { Order = 9000 }));

        // AcceptableValueRange makes BepInEx clamp both values read from the file and values
        // edited in game, so a stored 0 here loads as 1.
        HornLaunchHealthThreshold = cfg.Bind("Eikthyr",
            "(Horn Attack) HPThreshold",
            100.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.HPThreshold"),
                new AcceptableValueRange<float>(1.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 8990 }));

        HornLaunchAnimName = cfg.Bind("Eikthyr",
            "(Horn Attack) Anim",
            "attack1",
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.Anim"),
                null, new ConfigurationManagerAttributes { Order = 8980 }));

        // Each numeric Bind passes its range as the second ConfigDescription argument; string and
        // bool entries pass null there.
        HornLaunchHorizontalForce = cfg.Bind("Eikthyr",
            "(Horn Attack) HorizontalForce",
            15.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.HorizontalForce"),
                new AcceptableValueRange<float>(0.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 8970 }));

        HornLaunchVerticalForce = cfg.Bind("Eikthyr",
            "(Horn Attack) VerticalForce",
            12.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.VerticalForce"),
                new AcceptableValueRange<float>(0.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 8960 }));

        HornLaunchProcChance = cfg.Bind("Eikthyr",
            "(Horn Attack) ProcChance",
            100.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.ProcChance"),
                new AcceptableValueRange<float>(0.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 8950 }));

        HornLaunchAffectsBlocking = cfg.Bind("Eikthyr",
            "(Horn Attack) AffectsBlocking",
            false,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.AffectsBlocking"),
                null, new ConfigurationManagerAttributes { Order = 8940 }));

        // Phase 2
        Phase2Enabled = cfg.Bind("Eikthyr",
            "(Lightning) Enabled",
            true,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.Enabled"),
                null, new ConfigurationManagerAttributes { Order = 8000 }));

        // With a 99 upper bound, this threshold stays below the horn threshold's default of 100.
        Phase2HealthThreshold = cfg.Bind("Eikthyr",
            "(Lightning) HPThreshold",
            50.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.HPThreshold"),
                new AcceptableValueRange<float>(1f, 99f),
                new ConfigurationManagerAttributes { Order = 7990 }));

        // Lightning AOE Configs
        StompAnimName = cfg.Bind("Eikthyr",
            "(Lightning) StompAnim",
            "stomp",
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.StompAnim"),
                null, new ConfigurationManagerAttributes { Order = 7980 }));

        // The 0–100 range lets 0 be stored, which the horn and lightning chances both allow.
        LightningProcChance = cfg.Bind("Eikthyr",
            "(Lightning) ProcChance",
            50.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.ProcChance"),
                new AcceptableValueRange<float>(0.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 7970 }));

        LightningCount = cfg.Bind("Eikthyr",
            "(Lightning) Count",
            3,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.Count"),
                new AcceptableValueRange<int>(1, 20),
                new ConfigurationManagerAttributes { Order = 7960 }));

        LightningDamageBlunt = cfg.Bind("Eikthyr",
            "(Lightning) DamageBlunt",
            0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamageBlunt"),
                new AcceptableValueRange<float>(0f, 1000f),
                new ConfigurationManagerAttributes { Order = 7950 }));

        LightningDamageSlash = cfg.Bind("Eikthyr",
            "(Lightning) DamageSlash",
            0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamageSlash"),
                new AcceptableValueRange<float>(0f, 1000f),
                new ConfigurationManagerAttributes { Order = 7940 }));

        LightningDamagePierce = cfg.Bind("Eikthyr",
            "(Lightning) DamagePierce",
            0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamagePierce"),
                new AcceptableValueRange<float>(0f, 1000f),
                new ConfigurationManagerAttributes { Order = 7930 }));

        LightningDamageLightning = cfg.Bind("Eikthyr",
            "(Lightning) DamageLightning",
            50f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamageLightning"),
                new AcceptableValueRange<float>(0f, 1000f),
                new ConfigurationManagerAttributes { Order = 7920 }));

        // Order 7915 sits between 7920 and 7910, so a new entry can take an unused number between
        // its neighbours without renumbering the rest.
        LightningPushForce = cfg.Bind("Eikthyr",
            "(Lightning) PushForce",
            30.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.PushForce"),
                new AcceptableValueRange<float>(0.0f, 200.0f),
                new ConfigurationManagerAttributes { Order = 7915 }));

        LightningStartDelay = cfg.Bind("Eikthyr",
            "(Lightning) StartDelay",
            0.8f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.StartDelay"),
                new AcceptableValueRange<float>(0.0f, 5.0f),
                new ConfigurationManagerAttributes { Order = 7910 }));

        // The upper bound is 49, so a file value of 60 loads as 49.
        LightningSafeZoneRadius = cfg.Bind("Eikthyr",
            "(Lightning) SafeZoneRadius",
            10.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.SafeZoneRadius"),
                new AcceptableValueRange<float>(0.0f, 49.0f),
                new ConfigurationManagerAttributes { Order = 7900 }));

        LightningDotDuration = cfg.Bind("Eikthyr",
            "(Lightning) DotDuration",
            4.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DotDuration"),
                new AcceptableValueRange<float>(0.0f, 30.0f),
                new ConfigurationManagerAttributes { Order = 7890 }));

        LightningDotMinDamage = cfg.Bind("Eikthyr",
            "(Lightning) DotMinDamage",
            1.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DotMinDamage"),
                new AcceptableValueRange<float>(0.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 7880 }));

        // The default maximum of 5 is above the default minimum of 1, but any pair within 0–100 is
        // accepted.
        LightningDotMaxDamage = cfg.Bind("Eikthyr",
            "(Lightning) DotMaxDamage",
            5.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DotMaxDamage"),
                new AcceptableValueRange<float>(0.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 7870 }));

        // Summon
        Enabled = cfg.Bind("Eikthyr",
            "(Summon) Enabled",
            true,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Enabled"),
                null, new ConfigurationManagerAttributes { Order = 7000 }));

        // No accepted-value list is given; the SummonTriggerMode enum itself limits the choices.
        TriggerMode = cfg.Bind("Eikthyr",
            "(Summon) TriggerMode",
            SummonTriggerMode.Both,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.TriggerMode"),
                null, new ConfigurationManagerAttributes { Order = 6990 }));

        // With the 1–100 range, a file value of 250 loads as 100.
        HealthStepCount = cfg.Bind("Eikthyr",
            "(Summon) HealthStepCount",
            10,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.HealthStepCount"),
                new AcceptableValueRange<int>(1, 100),
                new ConfigurationManagerAttributes { Order = 6980 }));

        TimerInterval = cfg.Bind("Eikthyr",
            "(Summon) TimerInterval",
            30.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.TimerInterval"),
                new AcceptableValueRange<float>(1.0f, 3600.0f),
                new ConfigurationManagerAttributes { Order = 6970 }));

        SummonPrefab = cfg.Bind("Eikthyr",
            "(Summon) Prefab",
            "Troll",
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Prefab"),
                null, new ConfigurationManagerAttributes { Order = 6960 }));

        SummonCount = cfg.Bind("Eikthyr",
            "(Summon) Count",
            2,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Count"),
                new AcceptableValueRange<int>(1, 50),
                new ConfigurationManagerAttributes { Order = 6950 }));

        SummonLevel = cfg.Bind("Eikthyr",
            "(Summon) Level",
            1,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Level"),
                new AcceptableValueRange<int>(1, 5),
                new ConfigurationManagerAttributes { Order = 6940 }));

        // The MaxTotal cap's upper bound of 200 is four times the largest allowed Count of 50.
        MaxTotalSummons = cfg.Bind("Eikthyr",
            "(Summon) MaxTotal",
            20,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.MaxTotal"),
                new AcceptableValueRange<int>(1, 200),
                new ConfigurationManagerAttributes { Order = 6930 }));

        // The key keeps the "UseCLLC" spelling, so changing it would orphan saved values.
        UseCLLC = cfg.Bind("Eikthyr",
            "(Summon) UseCLLC",
            false,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.UseCLLC"),
                null, new ConfigurationManagerAttributes { Order = 6920 }));

        // The special summon group starts at Order 6800, which places it after every normal summon
        // entry, the lowest being 6920.
        SpecialSummonEnabled = cfg.Bind("Eikthyr",
            "(Special Summon) Enabled",
            true,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialEnabled"),
                null, new ConfigurationManagerAttributes { Order = 6800 }));

        SpecialSummonHealthThreshold = cfg.Bind("Eikthyr",
            "(Special Summon) HPThreshold",
            50.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialHPThreshold"),
                new AcceptableValueRange<float>(1.0f, 99.0f),
                new ConfigurationManagerAttributes { Order = 6790 }));

        SpecialSummonPrefab = cfg.Bind("Eikthyr",
            "(Special Summon) Prefab",
            "Troll",
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialPrefab"),
                null, new ConfigurationManagerAttributes { Order = 6780 }));

        // The special count is clamped to 1–10, so a file value of 20 loads as 10.
        SpecialSummonCount = cfg.Bind("Eikthyr",
            "(Special Summon) Count",
            1,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialCount"),
                new AcceptableValueRange<int>(1, 10),
                new ConfigurationManagerAttributes { Order = 6770 }));

        SpecialSummonLevel = cfg.Bind("Eikthyr",
            "(Special Summon) Level",
            3,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialLevel"),
                new AcceptableValueRange<int>(1, 5),
                new ConfigurationManagerAttributes { Order = 6760 }));

        // The VFX prefab name is free text with no accepted values.
        SpecialSummonVfxPrefab = cfg.Bind("Eikthyr",
            "(Special Summon) VFX",
            "vfx_GodExplosion",
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialVFX"),
                null, new ConfigurationManagerAttributes { Order = 6750 }));

        // Phase message
        PhaseMessage = cfg.Bind("Eikthyr",
            "(Phase) Message",
            "",
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Phase.Message"),
                null, new ConfigurationManagerAttributes { Order = 6000 }));

        // Order 5990 is the lowest in the file, so the two phase-message entries are listed last.
        // This range, like the horn threshold's, allows 100.
        PhaseMessageHP = cfg.Bind("Eikthyr",
            "(Phase) MessageHP",
            50.0f,
            new ConfigDescription(LocalizationManager.Desc("Eikthyr.Phase.MessageHP"),
                new AcceptableValueRange<float>(1.0f, 100.0f),
                new ConfigurationManagerAttributes { Order = 5990 }));
    }
}
