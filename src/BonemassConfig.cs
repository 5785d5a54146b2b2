/*
 * Declares every player-facing setting for the Bonemass changes as BepInEx config entries and
 * registers them all in one Bind call against a ConfigFile. Each entry sits in the "Bonemass"
 * section and gets a description from LocalizationManager.Desc with its own key, an optional
 * acceptable-value rule and a ConfigurationManager Order. The Order numbers are grouped in blocks
 * of a thousand per feature (split, kill condition, mini stats, mini resistances, thrown
 * projectile, thrown summon, phase). They step down by ten inside a block, so the settings list
 * shows the features in that sequence. Other code reads the static properties, which stay null
 * until Bind has run.
 */
using BepInEx;
using BepInEx.Configuration;

namespace bossadd
{
    public static class BonemassConfig
    {
        /// <summary>
        /// Public getters with private setters let any class read an entry while only Bind can
        /// assign it. Reading .Value before Bind has run throws a NullReferenceException, because
        /// the property still holds null.
        /// </summary>
        public static ConfigEntry<bool>  SplitEnabled            { get; private set; }
        public static ConfigEntry<float> SplitHealthThreshold    { get; private set; }
        public static ConfigEntry<bool>  KillConditionEnabled    { get; private set; }
        public static ConfigEntry<bool>  KillOrderEnabled        { get; private set; }
        public static ConfigEntry<float> WrongOrderHealPercent   { get; private set; }
        public static ConfigEntry<float> MiniLeashDistance       { get; private set; }
        public static ConfigEntry<float> MiniDamageMult          { get; private set; }
        public static ConfigEntry<float> MiniHPMult              { get; private set; }
        public static ConfigEntry<float> MiniSpeedMult           { get; private set; }
        public static ConfigEntry<float> MiniAttackRangeMult     { get; private set; }
        public static ConfigEntry<float> MiniAttackIntervalMult  { get; private set; }
        public static ConfigEntry<float> MiniAnimationSpeedMult  { get; private set; }
        /// <summary>
        /// The resistance entries are strings, not numbers. Their allowed words come from the
        /// shared list built in Bind, which offers Inherit alongside the other levels.
        /// </summary>
        public static ConfigEntry<string> MiniResistBlunt        { get; private set; }
        public static ConfigEntry<string> MiniResistSlash        { get; private set; }
        public static ConfigEntry<string> MiniResistPierce       { get; private set; }
        public static ConfigEntry<string> MiniResistFire         { get; private set; }
        public static ConfigEntry<string> MiniResistFrost        { get; private set; }
        public static ConfigEntry<string> MiniResistLightning    { get; private set; }
        public static ConfigEntry<string> MiniResistPoison       { get; private set; }
        public static ConfigEntry<string> MiniResistSpirit       { get; private set; }
        public static ConfigEntry<bool>  BonusSpawnEnabled          { get; private set; }
        public static ConfigEntry<string> BonusSpawnPrefab         { get; private set; }
        public static ConfigEntry<float> BonusSpawnChance            { get; private set; }
        public static ConfigEntry<int>   BonusSpawnCount             { get; private set; }
        public static ConfigEntry<float> BonusSpawnHealthThreshold    { get; private set; }
        public static ConfigEntry<float> BonusSpawnMinDistanceFromBoss { get; private set; }
        public static ConfigEntry<float> ProjectileSpeedMult       { get; private set; }
        public static ConfigEntry<float> ProjectileDamageBlunt     { get; private set; }
        public static ConfigEntry<float> ProjectileHitRadius        { get; private set; }
        public static ConfigEntry<float> ProjectileDamagePoison     { get; private set; }
        public static ConfigEntry<bool>  ProjectileStickyEnabled     { get; private set; }
        public static ConfigEntry<string> ProjectileStickySourceEffect { get; private set; }
        public static ConfigEntry<string> ProjectileStickyDisplayName  { get; private set; }
        public static ConfigEntry<float> ProjectileStickyDuration     { get; private set; }
        public static ConfigEntry<float> ProjectilePushForceFallback  { get; private set; }
        public static ConfigEntry<float> ProjectileSpawnOffsetDistance { get; private set; }
        public static ConfigEntry<float> ProjectileAimHeightOffset    { get; private set; }
        /// <summary>
        /// Declared here, after the projectile entries, but bound in Bind with the kill-condition
        /// group at Order 7970. Its place in the settings list follows Order, not the order of
        /// these declarations.
        /// </summary>
        public static ConfigEntry<bool>  MiniInvulnerableEnabled { get; private set; }
        public static ConfigEntry<string> PhaseMessage            { get; private set; }
        public static ConfigEntry<float>  PhaseMessageHP           { get; private set; }

        /// <summary>
        /// Must run once, before anything reads an entry. For each setting, cfg.Bind creates the
        /// entry with its default when the file lacks it, and otherwise loads the stored value. The
        /// section and key strings identify the value in the file. Renaming a key therefore leaves
        /// the old value orphaned and starts the new key at its default.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Order 9000 is the highest in this class, so the split switch is listed first in the
            // Bonemass section.
            SplitEnabled = cfg.Bind(
                "Bonemass", "(Split Summon) Enabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.SplitSummon.Enabled"),
                    null, new ConfigurationManagerAttributes { Order = 9000 }));

            // The range 1 to 99 excludes both 0 and 100. A stored value outside it is clamped; for
            // example, 120 is read as 99 and 0 as 1.
            SplitHealthThreshold = cfg.Bind(
                "Bonemass", "(Split Summon) HPThreshold", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.SplitSummon.HPThreshold"),
                    new AcceptableValueRange<float>(1f, 99f),
                    new ConfigurationManagerAttributes { Order = 8990 }));

            // The kill-condition block starts at Order 8000. The three switches and the two
            // numbers below it follow at 7990, 7980, 7970 and 7960.
            KillConditionEnabled = cfg.Bind(
                "Bonemass", "(Kill Condition) Enabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.KillCondition.Enabled"),
                    null, new ConfigurationManagerAttributes { Order = 8000 }));

            KillOrderEnabled = cfg.Bind(
                "Bonemass", "(Kill Condition) OrderEnabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.KillCondition.OrderEnabled"),
                    null, new ConfigurationManagerAttributes { Order = 7990 }));

            // The range accepts 0 as a valid setting, and the upper bound caps the value: a stored
            // 60 is read as 50. The default is 5.
            WrongOrderHealPercent = cfg.Bind(
                "Bonemass", "(Kill Condition) WrongOrderHeal", 5f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.KillCondition.WrongOrderHeal"),
                    new AcceptableValueRange<float>(0f, 50f),
                    new ConfigurationManagerAttributes { Order = 7980 }));

            MiniInvulnerableEnabled = cfg.Bind(
                "Bonemass", "(Kill Condition) MiniInvulnerable", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.KillCondition.MiniInvulnerable"),
                    null, new ConfigurationManagerAttributes { Order = 7970 }));

            // The lower bound of 10 means a stored 0 or 5 is read as 10. The leash can never be
            // shorter than that.
            MiniLeashDistance = cfg.Bind(
                "Bonemass", "(Kill Condition) MiniLeashDistance", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.KillCondition.MiniLeashDistance"),
                    new AcceptableValueRange<float>(10f, 200f),
                    new ConfigurationManagerAttributes { Order = 7960 }));

            // The mini-stat entries share one pattern: a float default, then a range that clamps
            // whatever the file holds. DamageMult defaults to 1.0 and may run from 0.1 to 5.
            MiniDamageMult = cfg.Bind(
                "Bonemass", "(Mini Stat) DamageMult", 1.0f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.MiniStat.DamageMult"),
                    new AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 7000 }));

            // The upper bound of 1 means HPMult can never exceed 1, and a stored 2 is read as 1.
            // The default is 0.3.
            MiniHPMult = cfg.Bind(
                "Bonemass", "(Mini Stat) HPMult", 0.3f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.MiniStat.HPMult"),
                    new AcceptableValueRange<float>(0.05f, 1f),
                    new ConfigurationManagerAttributes { Order = 6990 }));

            // The lower bound of 1 means SpeedMult can never fall below 1: a stored 0.8 is read as
            // 1. The default is 1.6.
            MiniSpeedMult = cfg.Bind(
                "Bonemass", "(Mini Stat) SpeedMult", 1.6f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.MiniStat.SpeedMult"),
                    new AcceptableValueRange<float>(1f, 10f),
                    new ConfigurationManagerAttributes { Order = 6980 }));

            // AttackRangeMult is capped at 1 and floored at 0.1, with a default of 0.35.
            MiniAttackRangeMult = cfg.Bind(
                "Bonemass", "(Mini Stat) AttackRangeMult", 0.35f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.MiniStat.AttackRangeMult"),
                    new AcceptableValueRange<float>(0.1f, 1f),
                    new ConfigurationManagerAttributes { Order = 6970 }));

            // AttackIntervalMult runs from 0.3 to 3. Its default of 1.0 sits inside the range, so
            // an unchanged file needs no clamping.
            MiniAttackIntervalMult = cfg.Bind(
                "Bonemass", "(Mini Stat) AttackIntervalMult", 1.0f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.MiniStat.AttackIntervalMult"),
                    new AcceptableValueRange<float>(0.3f, 3f),
                    new ConfigurationManagerAttributes { Order = 6960 }));

            // The default of 1.6 equals the SpeedMult default. The range, 0.5 to 3, is narrower
            // than SpeedMult's.
            MiniAnimationSpeedMult = cfg.Bind(
                "Bonemass", "(Mini Stat) AnimationSpeedMult", 1.6f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.MiniStat.AnimationSpeedMult"),
                    new AcceptableValueRange<float>(0.5f, 3f),
                    new ConfigurationManagerAttributes { Order = 6950 }));

            // One AcceptableValueList instance is shared by all eight resistance entries. A stored
            // word not in the list falls back to the list's first element, Inherit, so reordering
            // the list changes that fallback. Matching is exact and case-sensitive: "immune" in
            // lower case is not accepted and becomes Inherit.
            var resistValues = new AcceptableValueList<string>(
                "Inherit", "Normal", "Resistant", "VeryResistant", "Weak", "VeryWeak", "Immune", "Ignore");

            // Every resistance defaults to Inherit. Their Order steps down by ten from 6000 to
            // 5930, from Blunt through Spirit.
            MiniResistBlunt = cfg.Bind("Bonemass", "(Mini Resist) Blunt", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Blunt"), resistValues,
                    new ConfigurationManagerAttributes { Order = 6000 }));

            MiniResistSlash = cfg.Bind("Bonemass", "(Mini Resist) Slash", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Slash"), resistValues,
                    new ConfigurationManagerAttributes { Order = 5990 }));

            MiniResistPierce = cfg.Bind("Bonemass", "(Mini Resist) Pierce", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Pierce"), resistValues,
                    new ConfigurationManagerAttributes { Order = 5980 }));

            MiniResistFire = cfg.Bind("Bonemass", "(Mini Resist) Fire", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Fire"), resistValues,
                    new ConfigurationManagerAttributes { Order = 5970 }));

            MiniResistFrost = cfg.Bind("Bonemass", "(Mini Resist) Frost", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Frost"), resistValues,
                    new ConfigurationManagerAttributes { Order = 5960 }));

            MiniResistLightning = cfg.Bind("Bonemass", "(Mini Resist) Lightning", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Lightning"), resistValues,
                    new ConfigurationManagerAttributes { Order = 5950 }));

            MiniResistPoison = cfg.Bind("Bonemass", "(Mini Resist) Poison", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Poison"), resistValues,
                    new ConfigurationManagerAttributes { Order = 5940 }));

            MiniResistSpirit = cfg.Bind("Bonemass", "(Mini Resist) Spirit", "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Spirit"), resistValues,
                    new ConfigurationManagerAttributes { Order = 5930 }));

            // The projectile block starts at Order 5000. SpeedMult is clamped to 0.5 through 5, so
            // a stored 8 is read as 5. The default is 3.0.
            ProjectileSpeedMult = cfg.Bind("Bonemass", "(Throw Projectile) SpeedMult", 3.0f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.SpeedMult"),
                    new AcceptableValueRange<float>(0.5f, 5f),
                    new ConfigurationManagerAttributes { Order = 5000 }));

            // Both damage entries, blunt here and poison below, allow 0 and cap at 200.
            ProjectileDamageBlunt = cfg.Bind("Bonemass", "(Throw Projectile) DamageBlunt", 20f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.DamageBlunt"),
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 4990 }));

            // HitRadius may be 0 and tops out at 3. The default is 1.
            ProjectileHitRadius = cfg.Bind("Bonemass", "(Throw Projectile) HitRadius", 1f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.HitRadius"),
                    new AcceptableValueRange<float>(0f, 3f),
                    new ConfigurationManagerAttributes { Order = 4980 }));

            ProjectileDamagePoison = cfg.Bind("Bonemass", "(Throw Projectile) DamagePoison", 15f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.DamagePoison"),
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 4970 }));

            // A plain switch with no value rule, defaulting to true.
            ProjectileStickyEnabled = cfg.Bind("Bonemass", "(Throw Projectile) StickyEnabled", true,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickyEnabled"), null,
                    new ConfigurationManagerAttributes { Order = 4960 }));

            // The source effect is free text with no acceptable-value rule. Any string, including
            // a misspelt one, is stored exactly as typed. The default is "Tared".
            ProjectileStickySourceEffect = cfg.Bind("Bonemass", "(Throw Projectile) StickySourceEffect", "Tared",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickySourceEffect"), null,
                    new ConfigurationManagerAttributes { Order = 4950 }));

            // The display name is also free text with no list constraining it. Its default is a
            // Korean label.
            ProjectileStickyDisplayName = cfg.Bind("Bonemass", "(Throw Projectile) StickyDisplayName", "오물투성이",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickyDisplayName"), null,
                    new ConfigurationManagerAttributes { Order = 4940 }));

            // The duration is clamped to 0.5 through 30, so a stored 0 is read as 0.5. The default
            // is 5.
            ProjectileStickyDuration = cfg.Bind("Bonemass", "(Throw Projectile) StickyDuration", 5f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickyDuration"),
                    new AcceptableValueRange<float>(0.5f, 30f),
                    new ConfigurationManagerAttributes { Order = 4930 }));

            // PushForceFallback runs from 0 to 200, with a default of 25.
            ProjectilePushForceFallback = cfg.Bind("Bonemass", "(Throw Projectile) PushForceFallback", 25f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.PushForceFallback"),
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 4920 }));

            // SpawnOffsetDistance runs from 0 to 15, with a default of 7.
            ProjectileSpawnOffsetDistance = cfg.Bind("Bonemass", "(Throw Projectile) SpawnOffsetDistance", 7f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.SpawnOffsetDistance"),
                    new AcceptableValueRange<float>(0f, 15f),
                    new ConfigurationManagerAttributes { Order = 4910 }));

            // Order 4905 still sorts this entry directly after SpawnOffsetDistance at 4910, and
            // ahead of the throw-summon block at 4000.
            ProjectileAimHeightOffset = cfg.Bind("Bonemass", "(Throw Projectile) AimHeightOffset", 2.5f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.AimHeightOffset"),
                    new AcceptableValueRange<float>(0f, 6f),
                    new ConfigurationManagerAttributes { Order = 4905 }));

            // This is the only feature switch in this class that defaults to false.
            BonusSpawnEnabled = cfg.Bind(
                "Bonemass", "(Throw Summon) Enabled", false,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.ThrowSummon.Enabled"),
                    null, new ConfigurationManagerAttributes { Order = 4000 }));

            // The prefab name is free text with no list, and its default is "Blob". Whatever is
            // typed is passed on unchanged.
            BonusSpawnPrefab = cfg.Bind(
                "Bonemass", "(Throw Summon) Prefab", "Blob",
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.ThrowSummon.Prefab"),
                    null, new ConfigurationManagerAttributes { Order = 3990 }));

            // Chance runs from 0 to 100, with a default of 50.
            BonusSpawnChance = cfg.Bind(
                "Bonemass", "(Throw Summon) Chance", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.ThrowSummon.Chance"),
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 3980 }));

            // This is the only int entry. AcceptableValueRange<int> clamps Count to 1 through 10,
            // so a stored 0 is read as 1 and 15 as 10.
            BonusSpawnCount = cfg.Bind(
                "Bonemass", "(Throw Summon) Count", 1,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.ThrowSummon.Count"),
                    new AcceptableValueRange<int>(1, 10),
                    new ConfigurationManagerAttributes { Order = 3970 }));

            // Unlike SplitHealthThreshold, whose range stops at 99, this range reaches 100, which
            // is also its default.
            BonusSpawnHealthThreshold = cfg.Bind(
                "Bonemass", "(Throw Summon) HPThreshold", 100f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.ThrowSummon.HPThreshold"),
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 3960 }));

            // MinDistanceFromBoss runs from 0 to 30, with a default of 8.
            BonusSpawnMinDistanceFromBoss = cfg.Bind(
                "Bonemass", "(Throw Summon) MinDistanceFromBoss", 8f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.ThrowSummon.MinDistanceFromBoss"),
                    new AcceptableValueRange<float>(0f, 30f),
                    new ConfigurationManagerAttributes { Order = 3950 }));

            // The message defaults to an empty string. No value rule constrains it.
            PhaseMessage = cfg.Bind(
                "Bonemass", "(Phase) Message", "",
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.Phase.Message"),
                    null, new ConfigurationManagerAttributes { Order = 2000 }));

            // At Order 1990 this is the last entry in the section. Its range is 1 to 100, and its
            // default of 50 matches the split threshold's default.
            PhaseMessageHP = cfg.Bind(
                "Bonemass", "(Phase) MessageHP", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Bonemass.Phase.MessageHP"),
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 1990 }));
        }
    }
}
