/*
 * Creates and holds the tunable settings for a boss encounter through BepInEx's configuration
 * system, so other code reads each value from a static property instead of parsing the file
 * itself. A single call to Bind registers every entry in the "Yagluth" section. Each entry gets a
 * key prefixed with its group, a default, an optional clamping range, description text from
 * LocalizationManager.Desc and an Order for the configuration manager list. The properties stay
 * null until Bind has run, so Bind must be called before anything reads them. Each group gets its
 * own descending block of Order values, which keeps the groups together in that list.
 */
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;

namespace bossadd {
    /// <summary>
    /// Static holder with no instance state; Bind writes every property and other code reads them
    /// through ConfigEntry.Value.
    /// </summary>
    public static class YagluthConfig
    {
        /// <summary>
        /// Each property has a private setter, so only code in this class can replace the entry;
        /// callers still change the stored setting through ConfigEntry.Value, where BepInEx applies
        /// the same range clamp as on load.
        /// </summary>
        public static ConfigEntry<bool>  BeamEnabled        { get; private set; }
        /// <summary>
        /// Bound with range 1 to 100 and default 100, the top of that range; the Curse and Meteor
        /// thresholds share both, while the Forced Pattern threshold stops at 99 and defaults to
        /// 50.
        /// </summary>
        public static ConfigEntry<float> BeamHPThreshold    { get; private set; }
        /// <summary>
        /// Message entries are plain strings bound with a null acceptable-value list, so BepInEx
        /// stores any text, including the empty default most of them start with.
        /// </summary>
        public static ConfigEntry<string> BeamHPThresholdMessage { get; private set; }
        /// <summary>
        /// Animation name defaults differ per attack, "beam" here and "nova" for the curse; the
        /// string is stored as given, with no check at bind time.
        /// </summary>
        public static ConfigEntry<string> BeamAttackAnim    { get; private set; }
        public static ConfigEntry<float> BeamHeight          { get; private set; }
        public static ConfigEntry<float> BeamWobbleAngle     { get; private set; }
        public static ConfigEntry<float> BeamWobblePeriod    { get; private set; }
        public static ConfigEntry<float> BeamTrackingRotSpeed { get; private set; }
        public static ConfigEntry<float> BeamFireRateMultiplier { get; private set; }
        public static ConfigEntry<float> BeamDamageFire      { get; private set; }
        public static ConfigEntry<float> BeamDamageBlunt     { get; private set; }
        public static ConfigEntry<float> BeamPushForce       { get; private set; }
        public static ConfigEntry<float> BeamStaggerMult     { get; private set; }

        /// <summary>
        /// Curse settings form the second Order block, 8000 down to 7910, so in the configuration
        /// manager they list below every Beam entry (9000 to 8860).
        /// </summary>
        public static ConfigEntry<bool>  CurseEnabled            { get; private set; }
        public static ConfigEntry<float> CurseHPThreshold        { get; private set; }
        public static ConfigEntry<string> CurseHPThresholdMessage { get; private set; }
        public static ConfigEntry<string> CurseAttackAnim        { get; private set; }
        public static ConfigEntry<float> CurseRingSpawnDelay     { get; private set; }
        /// <summary>
        /// Start radius (0 to 50, default 13.5) and final radius (5 to 100, default 25) are clamped
        /// separately; Bind sets no relation between them, so a start of 40 with a radius of 25
        /// passes both checks.
        /// </summary>
        public static ConfigEntry<float> CurseRingStartRadius    { get; private set; }
        public static ConfigEntry<float> CurseRingRadius         { get; private set; }
        public static ConfigEntry<float> CurseRingExpandDuration { get; private set; }
        public static ConfigEntry<float> CurseHpSnapPercent      { get; private set; }
        public static ConfigEntry<float> CurseDuration           { get; private set; }
        public static ConfigEntry<float> CurseJumpAvoidHeight    { get; private set; }
        public static ConfigEntry<float> CurseBonusDamage        { get; private set; }
        /// <summary>
        /// Holds a colour written as a hex string; as a string entry with no acceptable-value list,
        /// its format is not checked when bound.
        /// </summary>
        public static ConfigEntry<string> CurseIconTint          { get; private set; }

        /// <summary>
        /// Meteor entries use Orders 7000 to 6960; the name filter at 6985 sits between Enabled and
        /// the HP threshold at 6980.
        /// </summary>
        public static ConfigEntry<bool>  MeteorEnabled              { get; private set; }
        public static ConfigEntry<string> MeteorProjectileNameFilter { get; private set; }
        public static ConfigEntry<float> MeteorHPThreshold           { get; private set; }
        public static ConfigEntry<string> MeteorHPThresholdMessage    { get; private set; }
        /// <summary>
        /// Both meteor multipliers range from 1 to 3 and default to 1, the bottom of the range, so
        /// they can only stay at or rise above the default; 0.5 in the file is clamped up to 1.
        /// </summary>
        public static ConfigEntry<float> MeteorCountMultiplier      { get; private set; }
        public static ConfigEntry<float> MeteorFallSpeedMultiplier  { get; private set; }

        /// <summary>
        /// Forced pattern group has four entries in Orders 6900 to 6870, placed between the Meteor
        /// block and the Head Pattern block.
        /// </summary>
        public static ConfigEntry<bool>  ForcedPatternEnabled  { get; private set; }
        public static ConfigEntry<float> ForcedPatternHPThreshold { get; private set; }
        public static ConfigEntry<string> ForcedPatternHPThresholdMessage { get; private set; }
        public static ConfigEntry<string> ForcedPatternMessage { get; private set; }

        /// <summary>
        /// Head Pattern is the largest group, Orders 6850 down to 6585, covering model and hitbox
        /// sizing, beam timing, several messages, stun effects and a timer.
        /// </summary>
        public static ConfigEntry<bool>  HeadPatternEnabled          { get; private set; }
        /// <summary>
        /// Model scale ranges 0.2 to 10 (default 2.5) while hitbox scale is held to 0.1 to 1.5
        /// (default 0.5); the two are separate entries with their own clamps.
        /// </summary>
        public static ConfigEntry<float> HeadModelScale              { get; private set; }
        public static ConfigEntry<float> HeadModelYOffset            { get; private set; }
        public static ConfigEntry<float> HeadHitboxScale             { get; private set; }
        public static ConfigEntry<float> HeadMaxHealthRatio          { get; private set; }
        /// <summary>
        /// The only integer entry in the class, bound with AcceptableValueRange&lt;int&gt; from 1
        /// to 50, so a file value of 0 is raised to 1 and 80 lowered to 50.
        /// </summary>
        public static ConfigEntry<int>   HeadBeamProjectileCount     { get; private set; }
        public static ConfigEntry<float> HeadBeamSpeedMultiplier     { get; private set; }
        public static ConfigEntry<float> HeadBeamDamageMultiplier    { get; private set; }
        public static ConfigEntry<float> HeadBeamAttackInterval      { get; private set; }
        public static ConfigEntry<float> HeadBeamBurstInterval       { get; private set; }
        /// <summary>
        /// Declaration order here does not match display order; the list is sorted by each entry's
        /// Order, so InvulnMessage (6680) shows above BeamBurstInterval (6675).
        /// </summary>
        public static ConfigEntry<string> HeadInvulnMessage          { get; private set; }
        public static ConfigEntry<string> HeadWrongMessage           { get; private set; }
        public static ConfigEntry<float> HeadHealVFXScale            { get; private set; }
        public static ConfigEntry<float> HeadColorBrightness         { get; private set; }
        public static ConfigEntry<float> HeadWrongEnervateDuration   { get; private set; }
        public static ConfigEntry<float> HeadWrongBossHealPercent    { get; private set; }
        public static ConfigEntry<string> HeadCorrectMessage         { get; private set; }
        public static ConfigEntry<string> HeadCorrectNoStunMessage   { get; private set; }
        public static ConfigEntry<float> HeadStunDuration            { get; private set; }
        public static ConfigEntry<string> HeadStunVFX                { get; private set; }
        public static ConfigEntry<float> HeadStunVFXInterval         { get; private set; }
        public static ConfigEntry<float> HeadStunVFXScale            { get; private set; }
        public static ConfigEntry<float> HeadTimeLimit               { get; private set; }
        public static ConfigEntry<string> HeadTimeoutMessage         { get; private set; }
        public static ConfigEntry<float> HeadTimerScale              { get; private set; }

        /// <summary>
        /// Sole setting of its group, bound last at Order 6575, just below the Head Pattern block's
        /// lowest value of 6585.
        /// </summary>
        public static ConfigEntry<float> EnervateVFXScale                        { get; private set; }

        /// <summary>
        /// Binds every entry against cfg in one pass and replaces whatever each property held
        /// before. For each call, BepInEx ConfigFile.Bind returns the value already saved under
        /// that section and key when present, otherwise the default. An AcceptableValueRange clamps
        /// a loaded value into its bounds. Desc receives a key built as "Yagluth." plus the group
        /// and setting name. The ConfigurationManagerAttributes Order sets the position in the
        /// configuration manager list, with higher values shown first.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Beam
            BeamEnabled          = cfg.Bind("Yagluth", "(Beam) Enabled",            true,  new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.Enabled"), null, new ConfigurationManagerAttributes { Order = 9000 }));
            // Order 8990 sits just below Enabled at 9000; within each block the Order values
            // mostly step down in the same sequence as these Bind calls.
            BeamHPThreshold      = cfg.Bind("Yagluth", "(Beam) HPThreshold",        100f,  new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.HPThreshold"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 8990 }));
            // Order 8985 fills the gap between 8990 and 8980; a new Beam setting meant to appear
            // here needs an unused value between its neighbours.
            BeamHPThresholdMessage = cfg.Bind("Yagluth", "(Beam) HPThresholdMessage", "",     new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 8985 }));
            BeamAttackAnim       = cfg.Bind("Yagluth", "(Beam) AttackAnim",         "beam", new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.AttackAnim"), null, new ConfigurationManagerAttributes { Order = 8980 }));
            BeamHeight           = cfg.Bind("Yagluth", "(Beam) Height",             2f,    new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.Height"), new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes { Order = 8970 }));
            BeamWobbleAngle      = cfg.Bind("Yagluth", "(Beam) WobbleAngle",        20f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.WobbleAngle"), new AcceptableValueRange<float>(0f, 45f), new ConfigurationManagerAttributes { Order = 8940 }));
            // Period ranges 0.2 to 3 with default 0.75, while the angle above ranges 0 to 45 with
            // default 20, so 0 is accepted for the angle but raised to 0.2 for the period.
            BeamWobblePeriod     = cfg.Bind("Yagluth", "(Beam) WobblePeriod",       0.75f, new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.WobblePeriod"), new AcceptableValueRange<float>(0.2f, 3f), new ConfigurationManagerAttributes { Order = 8930 }));
            BeamTrackingRotSpeed = cfg.Bind("Yagluth", "(Beam) TrackingRotSpeed",   45f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.TrackingRotSpeed"), new AcceptableValueRange<float>(5f, 360f), new ConfigurationManagerAttributes { Order = 8920 }));
            // Default 2 within 0.5 to 4; unlike the meteor multipliers, this one can go below 1.
            BeamFireRateMultiplier = cfg.Bind("Yagluth", "(Beam) FireRateMultiplier", 2f,     new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.FireRateMultiplier"), new AcceptableValueRange<float>(0.5f, 4f), new ConfigurationManagerAttributes { Order = 8895 }));
            BeamDamageFire       = cfg.Bind("Yagluth", "(Beam) DamageFire",         8f,    new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.DamageFire"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 8890 }));
            // Default 0 is the bottom of the 0 to 500 range, so blunt damage starts at its minimum
            // while fire damage above defaults to 8.
            BeamDamageBlunt      = cfg.Bind("Yagluth", "(Beam) DamageBlunt",        0f,    new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.DamageBlunt"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 8880 }));
            BeamPushForce        = cfg.Bind("Yagluth", "(Beam) PushForce",          15f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.PushForce"), new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { Order = 8870 }));
            // Range 0 to 5 with default 0.3; a file value of 7 is stored as 5.
            BeamStaggerMult      = cfg.Bind("Yagluth", "(Beam) StaggerMult",        0.3f,  new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.StaggerMult"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 8860 }));

            // Curse
            CurseEnabled            = cfg.Bind("Yagluth", "(Curse) Enabled",            true,     new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.Enabled"), null, new ConfigurationManagerAttributes { Order = 8000 }));
            // Shares the Beam threshold's 1 to 100 range and 100 default; 0 in the file is raised
            // to 1.
            CurseHPThreshold        = cfg.Bind("Yagluth", "(Curse) HPThreshold",        100f,     new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.HPThreshold"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 7990 }));
            CurseHPThresholdMessage = cfg.Bind("Yagluth", "(Curse) HPThresholdMessage", "",       new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 7985 }));
            CurseAttackAnim         = cfg.Bind("Yagluth", "(Curse) AttackAnim",         "nova",   new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.AttackAnim"), null, new ConfigurationManagerAttributes { Order = 7980 }));
            // Default 0 is the bottom of the 0 to 3 range.
            CurseRingSpawnDelay     = cfg.Bind("Yagluth", "(Curse) RingSpawnDelay",     0f,       new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingSpawnDelay"), new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { Order = 7975 }));
            CurseRingStartRadius    = cfg.Bind("Yagluth", "(Curse) RingStartRadius",    13.5f,    new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingStartRadius"), new AcceptableValueRange<float>(0f, 50f), new ConfigurationManagerAttributes { Order = 7972 }));
            CurseRingRadius         = cfg.Bind("Yagluth", "(Curse) RingRadius",         25f,      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingRadius"), new AcceptableValueRange<float>(5f, 100f), new ConfigurationManagerAttributes { Order = 7970 }));
            CurseRingExpandDuration = cfg.Bind("Yagluth", "(Curse) RingExpandDuration", 1.5f,     new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingExpandDuration"), new AcceptableValueRange<float>(0.3f, 8f), new ConfigurationManagerAttributes { Order = 7960 }));
            // Range 1 to 99 excludes both ends, so a file value of 0 becomes 1 and 100 becomes 99.
            CurseHpSnapPercent      = cfg.Bind("Yagluth", "(Curse) HpSnapPercent",      30f,      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.HpSnapPercent"), new AcceptableValueRange<float>(1f, 99f), new ConfigurationManagerAttributes { Order = 7950 }));
            CurseDuration           = cfg.Bind("Yagluth", "(Curse) Duration",           8f,       new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.Duration"), new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { Order = 7940 }));
            CurseJumpAvoidHeight    = cfg.Bind("Yagluth", "(Curse) JumpAvoidHeight",    3f,       new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.JumpAvoidHeight"), new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { Order = 7930 }));
            CurseBonusDamage        = cfg.Bind("Yagluth", "(Curse) BonusDamage",        0f,       new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.BonusDamage"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 7920 }));
            // Bound with null acceptable values, so any text is accepted whatever its format.
            CurseIconTint           = cfg.Bind("Yagluth", "(Curse) IconTint",           "#3A2030", new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.IconTint"), null, new ConfigurationManagerAttributes { Order = 7910 }));

            // Meteor
            MeteorEnabled               = cfg.Bind("Yagluth", "(Meteor) Enabled",               true,     new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.Enabled"), null, new ConfigurationManagerAttributes { Order = 7000 }));
            // Default "spawn_meteors" is a free string; Order 6985 places it between Enabled
            // (7000) and HPThreshold (6980).
            MeteorProjectileNameFilter  = cfg.Bind("Yagluth", "(Meteor) ProjectileNameFilter",  "spawn_meteors", new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.ProjectileNameFilter"), null, new ConfigurationManagerAttributes { Order = 6985 }));
            MeteorHPThreshold           = cfg.Bind("Yagluth", "(Meteor) HPThreshold",           100f,     new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.HPThreshold"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 6980 }));
            MeteorHPThresholdMessage    = cfg.Bind("Yagluth", "(Meteor) HPThresholdMessage",    "",       new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 6975 }));
            // 3 is the largest count multiplier accepted; 4 in the file is clamped to 3.
            MeteorCountMultiplier       = cfg.Bind("Yagluth", "(Meteor) CountMultiplier",       1f,       new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.CountMultiplier"), new AcceptableValueRange<float>(1f, 3f), new ConfigurationManagerAttributes { Order = 6970 }));
            MeteorFallSpeedMultiplier   = cfg.Bind("Yagluth", "(Meteor) FallSpeedMultiplier",   1f,       new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.FallSpeedMultiplier"), new AcceptableValueRange<float>(1f, 3f), new ConfigurationManagerAttributes { Order = 6960 }));

            // Forced Pattern
            ForcedPatternEnabled         = cfg.Bind("Yagluth", "(Forced Pattern) Enabled",         true, new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.Enabled"), null, new ConfigurationManagerAttributes { Order = 6900 }));
            // Range 1 to 99 here against 1 to 100 for the other thresholds; a value of 100 from
            // the file is stored as 99.
            ForcedPatternHPThreshold     = cfg.Bind("Yagluth", "(Forced Pattern) HPThreshold",     50f, new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.HPThreshold"), new AcceptableValueRange<float>(1f, 99f), new ConfigurationManagerAttributes { Order = 6890 }));
            ForcedPatternHPThresholdMessage = cfg.Bind("Yagluth", "(Forced Pattern) HPThresholdMessage", "", new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 6880 }));
            ForcedPatternMessage         = cfg.Bind("Yagluth", "(Forced Pattern) Message",         "",   new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.Message"), null, new ConfigurationManagerAttributes { Order = 6870 }));

            // Head Pattern
            HeadPatternEnabled        = cfg.Bind("Yagluth", "(Head Pattern) Enabled",          true,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.Enabled"), null, new ConfigurationManagerAttributes { Order = 6850 }));
            // ModelScale is Order 6820, HitboxScale 6817 and ModelYOffset 6815, so the list shows
            // HitboxScale before ModelYOffset even though ModelYOffset is bound first.
            HeadModelScale            = cfg.Bind("Yagluth", "(Head Pattern) ModelScale",       2.5f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.ModelScale"), new AcceptableValueRange<float>(0.2f, 10f), new ConfigurationManagerAttributes { Order = 6820 }));
            // Only Head entry whose range crosses zero, -5 to 5 with default 0.
            HeadModelYOffset          = cfg.Bind("Yagluth", "(Head Pattern) ModelYOffset",     0f,     new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.ModelYOffset"), new AcceptableValueRange<float>(-5f, 5f), new ConfigurationManagerAttributes { Order = 6815 }));
            HeadHitboxScale           = cfg.Bind("Yagluth", "(Head Pattern) HitboxScale",      0.5f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.HitboxScale"), new AcceptableValueRange<float>(0.1f, 1.5f), new ConfigurationManagerAttributes { Order = 6817 }));
            // Range 0.05 to 1, default 0.5; values above 1 are clamped to 1 and 0 is raised to
            // 0.05.
            HeadMaxHealthRatio        = cfg.Bind("Yagluth", "(Head Pattern) MaxHealthRatio",   0.5f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.MaxHealthRatio"), new AcceptableValueRange<float>(0.05f, 1f), new ConfigurationManagerAttributes { Order = 6770 }));
            HeadBeamProjectileCount   = cfg.Bind("Yagluth", "(Head Pattern) BeamProjectileCount",    10,  new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamProjectileCount"), new AcceptableValueRange<int>(1, 50), new ConfigurationManagerAttributes { Order = 6740 }));
            // Speed (0.05 to 2) and damage (0.05 to 3) multipliers both default to 0.5 but have
            // different upper bounds.
            HeadBeamSpeedMultiplier   = cfg.Bind("Yagluth", "(Head Pattern) BeamSpeedMultiplier",  0.5f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamSpeedMultiplier"), new AcceptableValueRange<float>(0.05f, 2f), new ConfigurationManagerAttributes { Order = 6730 }));
            HeadBeamDamageMultiplier  = cfg.Bind("Yagluth", "(Head Pattern) BeamDamageMultiplier", 0.5f, new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamDamageMultiplier"), new AcceptableValueRange<float>(0.05f, 3f), new ConfigurationManagerAttributes { Order = 6720 }));
            HeadBeamAttackInterval    = cfg.Bind("Yagluth", "(Head Pattern) BeamAttackInterval", 4f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamAttackInterval"), new AcceptableValueRange<float>(0.5f, 30f), new ConfigurationManagerAttributes { Order = 6690 }));
            HeadInvulnMessage         = cfg.Bind("Yagluth", "(Head Pattern) InvulnMessage",    "",     new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.InvulnMessage"), null, new ConfigurationManagerAttributes { Order = 6680 }));
            // Default 0.12 within 0.02 to 2; bound after InvulnMessage, and its Order 6675 keeps
            // it below that entry in the list.
            HeadBeamBurstInterval     = cfg.Bind("Yagluth", "(Head Pattern) BeamBurstInterval", 0.12f, new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamBurstInterval"), new AcceptableValueRange<float>(0.02f, 2f), new ConfigurationManagerAttributes { Order = 6675 }));
            HeadWrongMessage          = cfg.Bind("Yagluth", "(Head Pattern) WrongMessage",     "",     new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.WrongMessage"), null, new ConfigurationManagerAttributes { Order = 6660 }));
            HeadHealVFXScale          = cfg.Bind("Yagluth", "(Head Pattern) HealVFXScale",     2f,     new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.HealVFXScale"), new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Order = 6655 }));
            HeadColorBrightness       = cfg.Bind("Yagluth", "(Head Pattern) ColorBrightness",  0.5f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.ColorBrightness"), new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 6650 }));
            // Duration ranges 1 to 60 with default 5; the heal percent on the next line ranges 0
            // to 50, so 0 is accepted there while the duration cannot go below 1.
            HeadWrongEnervateDuration  = cfg.Bind("Yagluth", "(Head Pattern) WrongEnervateDuration",  5f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.WrongEnervateDuration"), new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { Order = 6640 }));
            HeadWrongBossHealPercent   = cfg.Bind("Yagluth", "(Head Pattern) WrongBossHealPercent",  5f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.WrongBossHealPercent"), new AcceptableValueRange<float>(0f, 50f), new ConfigurationManagerAttributes { Order = 6630 }));
            // Unlike the other message entries, this and the next default to non-empty Korean
            // text, which Bind stores whenever the key is missing from the file.
            HeadCorrectMessage         = cfg.Bind("Yagluth", "(Head Pattern) CorrectMessage",         "야글루스가 10초 간 무력화 되었습니다", new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.CorrectMessage"), null, new ConfigurationManagerAttributes { Order = 6620 }));
            HeadCorrectNoStunMessage   = cfg.Bind("Yagluth", "(Head Pattern) CorrectNoStunMessage",   "야글루스의 무적이 해제되었습니다", new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.CorrectNoStunMessage"), null, new ConfigurationManagerAttributes { Order = 6615 }));
            HeadStunDuration           = cfg.Bind("Yagluth", "(Head Pattern) StunDuration",           10f,  new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunDuration"), new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { Order = 6610 }));
            // Default names a visual effect as a plain string; Bind does not check it.
            HeadStunVFX                = cfg.Bind("Yagluth", "(Head Pattern) StunVFX",                "fx_chainlightning_hit", new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunVFX"), null, new ConfigurationManagerAttributes { Order = 6605 }));
            // Interval 0.05 to 5 (default 0.25) and scale 0.5 to 10 (default 2) are clamped
            // independently of StunDuration.
            HeadStunVFXInterval        = cfg.Bind("Yagluth", "(Head Pattern) StunVFXInterval",        0.25f, new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunVFXInterval"), new AcceptableValueRange<float>(0.05f, 5f), new ConfigurationManagerAttributes { Order = 6604 }));
            HeadStunVFXScale           = cfg.Bind("Yagluth", "(Head Pattern) StunVFXScale",           2f,   new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunVFXScale"), new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Order = 6603 }));
            // Default 300 within 5 to 1800; 3 in the file becomes 5 and 2000 becomes 1800.
            HeadTimeLimit              = cfg.Bind("Yagluth", "(Head Pattern) TimeLimit",              300f, new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.TimeLimit"), new AcceptableValueRange<float>(5f, 1800f), new ConfigurationManagerAttributes { Order = 6595 }));
            // Third message with a non-empty Korean default; like the others it is stored
            // unchecked.
            HeadTimeoutMessage         = cfg.Bind("Yagluth", "(Head Pattern) TimeoutMessage",         "제한시간 초과! 야글루스가 힘을 되찾았습니다", new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.TimeoutMessage"), null, new ConfigurationManagerAttributes { Order = 6590 }));
            // Range 0.1 to 3 with default 0.5, the last Head entry at Order 6585.
            HeadTimerScale             = cfg.Bind("Yagluth", "(Head Pattern) TimerScale",             0.5f, new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.TimerScale"), new AcceptableValueRange<float>(0.1f, 3f), new ConfigurationManagerAttributes { Order = 6585 }));

            // Enervate
            EnervateVFXScale = cfg.Bind("Yagluth", "(Enervate) VFXScale", 3f,
                new ConfigDescription(LocalizationManager.Desc("Yagluth.Enervate.VFXScale"),
                    new AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 6575 }));
        }
    }
}
