/*
 * Declares every tunable setting of the Moder boss fight as a BepInEx config entry and binds them
 * all to one ConfigFile in a single pass. Bind must run once before any other code reads these
 * properties, because until then each one is null and reading its Value throws. Each cfg.Bind call
 * looks up its section and key in the config file and falls back to the given default when nothing
 * is stored. Each call also attaches a localized description, an optional allowed range and an
 * Order for the settings menu. The four abilities use descending Order blocks starting at 9000,
 * 8890, 8000 and 7000, so each shows as one run inside the shared "Moder" section.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace bossadd
{
    /// <summary>
    /// Static holder, so every entry is process-wide: there is one value per setting for the whole
    /// game session, shared by every reader, not one per boss instance.
    /// </summary>
    public static class ModerConfig
    {
        /// <summary>
        /// Setters are private, so only Bind assigns these. Readers receive the ConfigEntry object
        /// rather than a copied value, so reading Value each time picks up changes made through the
        /// entry after binding.
        /// </summary>
        public static ConfigEntry<bool> AirBreathEnabled { get; private set; }
        public static ConfigEntry<float> AirBreathCooldown { get; private set; }
        public static ConfigEntry<float> AirBreathTickInterval { get; private set; }
        public static ConfigEntry<float> AirBreathDuration { get; private set; }
        public static ConfigEntry<float> AirBreathRange { get; private set; }
        public static ConfigEntry<float> AirBreathAngle { get; private set; }
        public static ConfigEntry<float> AirBreathDamageFrost { get; private set; }
        public static ConfigEntry<float> AirBreathDamageBlunt { get; private set; }
        public static ConfigEntry<float> AirBreathStaggerMult { get; private set; }
        public static ConfigEntry<string> AirBreathVFX { get; private set; }
        public static ConfigEntry<float> AirBreathMinAltitude { get; private set; }
        public static ConfigEntry<float> AirBreathHPThreshold { get; private set; }
        public static ConfigEntry<string> AirBreathHPThresholdMessage { get; private set; }
        public static ConfigEntry<string> AirBreathPhaseMessage { get; private set; }
        public static ConfigEntry<float> AirBreathPhaseMessageHP { get; private set; }
        public static ConfigEntry<bool> GroundBreathEnabled { get; private set; }
        public static ConfigEntry<float> GroundBreathTickInterval { get; private set; }
        public static ConfigEntry<float> GroundBreathDuration { get; private set; }
        public static ConfigEntry<float> GroundBreathRange { get; private set; }
        public static ConfigEntry<float> GroundBreathAngle { get; private set; }
        public static ConfigEntry<float> GroundBreathHeight { get; private set; }
        public static ConfigEntry<float> GroundBreathDamageFrost { get; private set; }
        public static ConfigEntry<float> GroundBreathDamageBlunt { get; private set; }
        public static ConfigEntry<float> GroundBreathPushForce { get; private set; }
        public static ConfigEntry<float> GroundBreathStaggerMult { get; private set; }
        /// <summary>
        /// Strike properties are declared before the Fear ones but bound after them in Bind. Menu
        /// position comes only from the Order values, so rearranging these declarations changes
        /// nothing a player sees.
        /// </summary>
        public static ConfigEntry<bool> StrikeEnabled { get; private set; }
        public static ConfigEntry<bool> StrikeTakeoffEnabled { get; private set; }
        public static ConfigEntry<float> StrikeRadius { get; private set; }
        public static ConfigEntry<float> StrikeExpandDuration { get; private set; }
        public static ConfigEntry<float> StrikeDamageBlunt { get; private set; }
        public static ConfigEntry<float> StrikePushForce { get; private set; }
        public static ConfigEntry<float> StrikePushForceY { get; private set; }
        public static ConfigEntry<float> StrikeStaggerMult { get; private set; }
        public static ConfigEntry<string> StrikeImpactVFX { get; private set; }
        public static ConfigEntry<float> StrikeImpactVFXScale { get; private set; }
        public static ConfigEntry<bool> FearEnabled { get; private set; }
        public static ConfigEntry<float> FearHPThreshold { get; private set; }
        public static ConfigEntry<string> FearHPThresholdMessage { get; private set; }
        public static ConfigEntry<float> FearTargetRadius { get; private set; }
        public static ConfigEntry<float> FearDelay { get; private set; }
        public static ConfigEntry<float> FearImpactRadius { get; private set; }
        public static ConfigEntry<float> FearDamageLightning { get; private set; }
        public static ConfigEntry<float> FearDamagePierce { get; private set; }
        public static ConfigEntry<float> FearPushForce { get; private set; }
        public static ConfigEntry<float> FearStaggerMult { get; private set; }
        public static ConfigEntry<float> FearShockSlowPercent { get; private set; }
        public static ConfigEntry<float> FearShockDuration { get; private set; }
        public static ConfigEntry<float> FearMeleeRangeThreshold { get; private set; }
        public static ConfigEntry<float> FearNoMeleeCastInterval { get; private set; }
        public static ConfigEntry<string> FearMessage { get; private set; }
        public static ConfigEntry<float> FearImpactVFXScaleMultiplier { get; private set; }

        /// <summary>
        /// Calls Bind directly on cfg, so cfg must not be null. The section and key strings are
        /// what BepInEx uses to find a stored value, so renaming either makes it a new setting, and
        /// a value saved under the old name is no longer read.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Bool and string entries pass null as the acceptable values, so no range check
            // applies to them. The description text is fetched from LocalizationManager.Desc once,
            // here, and is not refreshed later.
            AirBreathEnabled = cfg.Bind(
                "Moder", "(Air Breath) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Enabled"), null, new ConfigurationManagerAttributes { Order = 9000 }));
            // AcceptableValueRange clamps out-of-range values into its bounds. For example, a
            // stored cooldown of 0.5 becomes 1 and a stored 90 becomes 60.
            AirBreathCooldown = cfg.Bind(
                "Moder", "(Air Breath) Cooldown", 8f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Cooldown"), new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { Order = 8990 }));
            // The lower bound of 0.1 keeps the tick spacing above zero, whatever is typed into the
            // file.
            AirBreathTickInterval = cfg.Bind(
                "Moder", "(Air Breath) TickInterval", 0.35f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.TickInterval"), new AcceptableValueRange<float>(0.1f, 2f), new ConfigurationManagerAttributes { Order = 8985 }));
            // With the defaults, 2.5 divided by the 0.35 tick spacing gives about 7.1, so the
            // duration spans about seven full tick spacings.
            AirBreathDuration = cfg.Bind(
                "Moder", "(Air Breath) Duration", 2.5f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Duration"), new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Order = 8982 }));
            // The air range allows 5 to 80, twice the ground breath's upper limit of 40.
            AirBreathRange = cfg.Bind(
                "Moder", "(Air Breath) Range", 28f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Range"), new AcceptableValueRange<float>(5f, 80f), new ConfigurationManagerAttributes { Order = 8980 }));
            // The angle is limited to 10 to 180 and defaults to 60. The ground breath uses the
            // same bounds but defaults to 50.
            AirBreathAngle = cfg.Bind(
                "Moder", "(Air Breath) Angle", 60f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Angle"), new AcceptableValueRange<float>(10f, 180f), new ConfigurationManagerAttributes { Order = 8970 }));
            // All damage entries share the 0 to 500 range, so zero is a valid value for any single
            // damage type.
            AirBreathDamageFrost = cfg.Bind(
                "Moder", "(Air Breath) DamageFrost", 7f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.DamageFrost"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 8960 }));
            // The blunt part defaults to 0, so out of the box only the frost entry has a non-zero
            // value in this group.
            AirBreathDamageBlunt = cfg.Bind(
                "Moder", "(Air Breath) DamageBlunt", 0f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.DamageBlunt"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 8950 }));
            // Stagger multipliers in every group are bounded to 0 to 5. This one defaults to 0.3,
            // as does the ground breath's.
            AirBreathStaggerMult = cfg.Bind(
                "Moder", "(Air Breath) StaggerMult", 0.3f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.StaggerMult"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 8945 }));
            // Any text is accepted and stored unchanged, since no acceptable-value check is
            // attached. The default is the name string "vfx_dragon_coldbreath".
            AirBreathVFX = cfg.Bind(
                "Moder", "(Air Breath) VFX", "vfx_dragon_coldbreath",
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.VFX"), null, new ConfigurationManagerAttributes { Order = 8940 }));
            // Allows 0 to 30 with a default of 8, so a stored value of 40 is clamped to 30.
            AirBreathMinAltitude = cfg.Bind(
                "Moder", "(Air Breath) MinAltitude", 8f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.MinAltitude"), new AcceptableValueRange<float>(0f, 30f), new ConfigurationManagerAttributes { Order = 8930 }));
            // Defaults to 100, the top of its 1 to 100 range. The range excludes 0, so the lowest
            // value that can be stored is 1.
            AirBreathHPThreshold = cfg.Bind(
                "Moder", "(Air Breath) HPThreshold", 100f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.HPThreshold"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 8920 }));
            // Message entries default to an empty string and have no range, so any text, including
            // multi-word text, is kept as written.
            AirBreathHPThresholdMessage = cfg.Bind(
                "Moder", "(Air Breath) HPThresholdMessage", "",
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 8915 }));
            // A separate message from HPThresholdMessage above. It is paired with its own HP value
            // on the next entry.
            AirBreathPhaseMessage = cfg.Bind(
                "Moder", "(Air Breath) PhaseMessage", "",
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.PhaseMessage"), null, new ConfigurationManagerAttributes { Order = 8910 }));
            // Uses the same 1 to 100 bounds as AirBreathHPThreshold but defaults to 50 instead of
            // 100.
            AirBreathPhaseMessageHP = cfg.Bind(
                "Moder", "(Air Breath) PhaseMessageHP", 50f,
                new ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.PhaseMessageHP"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 8900 }));
            // The ground breath block starts at 8890, just below the air breath's last Order of
            // 8900, so these entries follow the air breath entries in the menu without
            // interleaving.
            GroundBreathEnabled = cfg.Bind(
                "Moder", "(Ground Breath) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Enabled"), null, new ConfigurationManagerAttributes { Order = 8890 }));
            // Same bounds and default as the air breath tick spacing, but the two are stored as
            // separate keys and can be tuned apart.
            GroundBreathTickInterval = cfg.Bind(
                "Moder", "(Ground Breath) TickInterval", 0.35f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.TickInterval"), new AcceptableValueRange<float>(0.1f, 2f), new ConfigurationManagerAttributes { Order = 8880 }));
            // The default of 2 is half a second shorter than the air breath's 2.5. With the 0.35
            // spacing that is about 5.7 spacings.
            GroundBreathDuration = cfg.Bind(
                "Moder", "(Ground Breath) Duration", 2f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Duration"), new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Order = 8875 }));
            // The range is limited to 2 to 40 with a default of 10, much shorter than the air
            // breath's 28.
            GroundBreathRange = cfg.Bind(
                "Moder", "(Ground Breath) Range", 10f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Range"), new AcceptableValueRange<float>(2f, 40f), new ConfigurationManagerAttributes { Order = 8870 }));
            GroundBreathAngle = cfg.Bind(
                "Moder", "(Ground Breath) Angle", 50f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Angle"), new AcceptableValueRange<float>(10f, 180f), new ConfigurationManagerAttributes { Order = 8860 }));
            // Allows 0 to 5, so a height of 0 is a valid stored value.
            GroundBreathHeight = cfg.Bind(
                "Moder", "(Ground Breath) Height", 1f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Height"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 8850 }));
            // Defaults to 8, one point above the air breath's frost default of 7.
            GroundBreathDamageFrost = cfg.Bind(
                "Moder", "(Ground Breath) DamageFrost", 8f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.DamageFrost"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 8840 }));
            GroundBreathDamageBlunt = cfg.Bind(
                "Moder", "(Ground Breath) DamageBlunt", 0f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.DamageBlunt"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 8830 }));
            // The push force is bounded to 0 to 200, the same as the fear push, while the
            // shockwave push allows up to 1000.
            GroundBreathPushForce = cfg.Bind(
                "Moder", "(Ground Breath) PushForce", 20f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.PushForce"), new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { Order = 8820 }));
            // Order 8815 is the last value in the ground block, which leaves a gap before the fear
            // block at 8000.
            GroundBreathStaggerMult = cfg.Bind(
                "Moder", "(Ground Breath) StaggerMult", 0.3f,
                new ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.StaggerMult"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 8815 }));

            // The fear block uses Orders from 8000 down to 7880, so it is listed after both breath
            // groups.
            FearEnabled = cfg.Bind(
                "Moder", "(Dragon Fear) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.Enabled"), null, new ConfigurationManagerAttributes { Order = 8000 }));
            // Defaults to 100, the top of the 1 to 100 range, the same as the air breath
            // threshold.
            FearHPThreshold = cfg.Bind(
                "Moder", "(Dragon Fear) HPThreshold", 100f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HPThreshold"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 7990 }));
            // Pairs with FearHPThreshold in the same way AirBreathHPThresholdMessage pairs with
            // its threshold. It defaults to empty text.
            FearHPThresholdMessage = cfg.Bind(
                "Moder", "(Dragon Fear) HPThresholdMessage", "",
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 7985 }));
            // The target radius allows 1 to 200, while ImpactRadius below allows only 0.5 to 20.
            // The defaults are 100 and 4.
            FearTargetRadius = cfg.Bind(
                "Moder", "(Dragon Fear) TargetRadius", 100f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.TargetRadius"), new AcceptableValueRange<float>(1f, 200f), new ConfigurationManagerAttributes { Order = 7970 }));
            // The lower bound is 0, so the delay may be switched off entirely by value. The
            // default is 1.5.
            FearDelay = cfg.Bind(
                "Moder", "(Dragon Fear) Delay", 1.5f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.Delay"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 7960 }));
            FearImpactRadius = cfg.Bind(
                "Moder", "(Dragon Fear) ImpactRadius", 4f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ImpactRadius"), new AcceptableValueRange<float>(0.5f, 20f), new ConfigurationManagerAttributes { Order = 7950 }));
            // Defaults to 60 lightning and 20 pierce on the next entry, both within the shared 0
            // to 500 damage range.
            FearDamageLightning = cfg.Bind(
                "Moder", "(Dragon Fear) DamageLightning", 60f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.DamageLightning"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 7940 }));
            FearDamagePierce = cfg.Bind(
                "Moder", "(Dragon Fear) DamagePierce", 20f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.DamagePierce"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 7935 }));
            FearPushForce = cfg.Bind(
                "Moder", "(Dragon Fear) PushForce", 20f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.PushForce"), new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { Order = 7930 }));
            // Defaults to 1, more than three times the 0.3 used by both breath attacks.
            FearStaggerMult = cfg.Bind(
                "Moder", "(Dragon Fear) StaggerMult", 1f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.StaggerMult"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 7920 }));
            // Bounded to 0 to 100 with a default of 40. Values outside this range are clamped, so
            // a stored 150 becomes 100.
            FearShockSlowPercent = cfg.Bind(
                "Moder", "(Dragon Fear) ShockSlowPercent", 40f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ShockSlowPercent"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 7910 }));
            // The minimum is 0.5, so the shock cannot be given a zero duration. The default is 5.
            FearShockDuration = cfg.Bind(
                "Moder", "(Dragon Fear) ShockDuration", 5f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ShockDuration"), new AcceptableValueRange<float>(0.5f, 30f), new ConfigurationManagerAttributes { Order = 7900 }));
            // Allows 1 to 30 with a default of 5, which equals the fear push force's... no, it is
            // independent of the other fear distances.
            FearMeleeRangeThreshold = cfg.Bind(
                "Moder", "(Dragon Fear) MeleeRangeThreshold", 5f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.MeleeRangeThreshold"), new AcceptableValueRange<float>(1f, 30f), new ConfigurationManagerAttributes { Order = 7895 }));
            // Bounded to 1 to 60 with a default of 8, the same bounds and default as the air
            // breath cooldown.
            FearNoMeleeCastInterval = cfg.Bind(
                "Moder", "(Dragon Fear) NoMeleeCastInterval", 8f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.NoMeleeCastInterval"), new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { Order = 7890 }));
            // General fear text, separate from FearHPThresholdMessage. It defaults to empty and
            // has no range check.
            FearMessage = cfg.Bind(
                "Moder", "(Dragon Fear) Message", "",
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.Message"), null, new ConfigurationManagerAttributes { Order = 7885 }));
            // The lowest allowed multiplier is 0.05, so it can shrink the effect a great deal but
            // never to zero. The upper limit is 10.
            FearImpactVFXScaleMultiplier = cfg.Bind(
                "Moder", "(Dragon Fear) ImpactVFXScaleMultiplier", 1f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ImpactVFXScaleMultiplier"), new AcceptableValueRange<float>(0.05f, 10f), new ConfigurationManagerAttributes { Order = 7880 }));

            // The shockwave block starts at 7000 and runs down to 6972, so it is listed last in
            // the "Moder" section.
            StrikeEnabled = cfg.Bind(
                "Moder", "(Dragon Shockwave) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.Enabled"), null, new ConfigurationManagerAttributes { Order = 7000 }));
            // A separate switch from StrikeEnabled. Both default to true and are stored under
            // their own keys.
            StrikeTakeoffEnabled = cfg.Bind(
                "Moder", "(Dragon Shockwave) TakeoffEnabled", true,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.TakeoffEnabled"), null, new ConfigurationManagerAttributes { Order = 6995 }));
            // Allows 5 to 100 with a default of 50, the widest default radius of any ability here.
            StrikeRadius = cfg.Bind(
                "Moder", "(Dragon Shockwave) Radius", 50f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.Radius"), new AcceptableValueRange<float>(5f, 100f), new ConfigurationManagerAttributes { Order = 6990 }));
            // The minimum of 0.3 keeps the expansion time above zero. The default is 2.
            StrikeExpandDuration = cfg.Bind(
                "Moder", "(Dragon Shockwave) ExpandDuration", 2f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.ExpandDuration"), new AcceptableValueRange<float>(0.3f, 8f), new ConfigurationManagerAttributes { Order = 6988 }));
            StrikeDamageBlunt = cfg.Bind(
                "Moder", "(Dragon Shockwave) DamageBlunt", 40f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.DamageBlunt"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 6985 }));
            // Allows up to 1000, five times the limit of the breath and fear push forces. The
            // default is 10.
            StrikePushForce = cfg.Bind(
                "Moder", "(Dragon Shockwave) PushForce", 10f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.PushForce"), new AcceptableValueRange<float>(0f, 1000f), new ConfigurationManagerAttributes { Order = 6980 }));
            // The vertical push gets its own 0 to 100 range and defaults to 8, separate from the
            // horizontal PushForce.
            StrikePushForceY = cfg.Bind(
                "Moder", "(Dragon Shockwave) PushForceY", 8f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.PushForceY"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 6970 }));
            // Order 6975 falls between PushForce at 6980 and PushForceY at 6970, so the menu shows
            // this entry between those two even though it is bound after both.
            StrikeStaggerMult = cfg.Bind(
                "Moder", "(Dragon Shockwave) StaggerMult", 1f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.StaggerMult"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 6975 }));
            // Any text is accepted unchanged, as with AirBreathVFX. The default is the name string
            // "vfx_gdking_stomp".
            StrikeImpactVFX = cfg.Bind(
                "Moder", "(Dragon Shockwave) ImpactVFX", "vfx_gdking_stomp",
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.ImpactVFX"), null, new ConfigurationManagerAttributes { Order = 6973 }));
            // This is an absolute scale bounded to 0.1 to 5, whereas the fear setting is a
            // multiplier bounded to 0.05 to 10.
            StrikeImpactVFXScale = cfg.Bind(
                "Moder", "(Dragon Shockwave) ImpactVFXScale", 1f,
                new ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.ImpactVFXScale"), new AcceptableValueRange<float>(0.1f, 5f), new ConfigurationManagerAttributes { Order = 6972 }));
        }
    }
}
