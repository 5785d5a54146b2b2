/*
 * Declares and binds every setting for the forest boss's added abilities (rock throws, their
 * splash, summoned trees and a phase message) in one config section. Bind must run once at startup
 * before any ability reads a .Value, since each property is null until then. Each description is
 * looked up through LocalizationManager at bind time. The text shown therefore follows the
 * language loaded before Bind, and a missing key shows the key itself.
 */
using BepInEx.Configuration;

namespace bossadd
{
	public static class TheElderConfig
	{
		/// <summary>
		/// Every property is initialized to null! only to satisfy nullable checks. It holds a real
		/// entry only after Bind, and reading .Value earlier throws a NullReferenceException. The
		/// private setter keeps other code from swapping entries.
		/// </summary>
		public static ConfigEntry<bool> TreeSpawnEnabled { get; private set; } = null!;
		public static ConfigEntry<float> TreeSpawnHealthThreshold { get; private set; } = null!;
		public static ConfigEntry<float> TreeSpawnInterval { get; private set; } = null!;
		public static ConfigEntry<int> TreeCount { get; private set; } = null!;
		public static ConfigEntry<float> TreeSpawnRadius { get; private set; } = null!;
		public static ConfigEntry<string> TreePrefab { get; private set; } = null!;
		public static ConfigEntry<float> TreePlayerDetectRange { get; private set; } = null!;

		public static ConfigEntry<bool> RockThrowEnabled { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowHealthThreshold { get; private set; } = null!;
		public static ConfigEntry<int> RockThrowBurstCount { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowBurstInterval { get; private set; } = null!;
		public static ConfigEntry<string> RockThrowProjectilePrefab { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowSpeed { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowArcHeight { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowDamageBlunt { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowPushForce { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowStartDelay { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowDetectRange { get; private set; } = null!;

		/// <summary>
		/// The splash has its own switch, damage and push values, kept apart from
		/// RockThrowDamageBlunt and RockThrowPushForce, which have their own ranges.
		/// </summary>
		public static ConfigEntry<bool> RockThrowSplashEnabled { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowSplashRadius { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowSplashDamage { get; private set; } = null!;
		public static ConfigEntry<float> RockThrowSplashPushForce { get; private set; } = null!;
		public static ConfigEntry<string> RockThrowSplashVFX { get; private set; } = null!;

		/// <summary>
		/// The phase message has its own HP value rather than reusing either ability threshold, so
		/// its threshold can differ from theirs.
		/// </summary>
		public static ConfigEntry<string> PhaseMessage { get; private set; } = null!;
		public static ConfigEntry<float> PhaseMessageHP { get; private set; } = null!;

		public static void Bind(ConfigFile cfg)
		{
			// All entries share this section, and the parenthesized prefix in each key groups them
			// by ability.
			const string section = "The Elder";

			// Order values fall from 9000 through the 8000s, 7000s and 5000s. ConfigurationManager
			// shows higher Order first, so rock throw, splash, tree spawn and phase appear in that
			// order, each group in the sequence written here.
			RockThrowEnabled = cfg.Bind(section, "(Rock Throw) Enabled", true,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.Enabled"), null, new ConfigurationManagerAttributes { Order = 9000 }));
			// AcceptableValueRange makes BepInEx clamp out-of-range values: an HPThreshold of 150
			// in the file is read as 100, and 0 as 1. The same holds for every ranged entry below.
			RockThrowHealthThreshold = cfg.Bind(section, "(Rock Throw) HPThreshold", 75f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.HPThreshold"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 8990 }));
			RockThrowBurstCount = cfg.Bind(section, "(Rock Throw) BurstCount", 3,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.BurstCount"), new AcceptableValueRange<int>(1, 20), new ConfigurationManagerAttributes { Order = 8980 }));
			// The lower bound here is 0, unlike Speed and DetectRange, whose minimum is 5.
			RockThrowBurstInterval = cfg.Bind(section, "(Rock Throw) BurstInterval", 0.5f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.BurstInterval"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 8970 }));
			// Prefab and VFX names are free strings with no acceptable-value list, so a misspelled
			// name is accepted when bound. Nothing in this class checks that the prefab exists.
			RockThrowProjectilePrefab = cfg.Bind(section, "(Rock Throw) Prefab", "troll_throw_projectile",
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.Prefab"), null, new ConfigurationManagerAttributes { Order = 8960 }));
			RockThrowSpeed = cfg.Bind(section, "(Rock Throw) Speed", 22f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.Speed"), new AcceptableValueRange<float>(5f, 80f), new ConfigurationManagerAttributes { Order = 8950 }));
			RockThrowArcHeight = cfg.Bind(section, "(Rock Throw) ArcHeight", 6f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.ArcHeight"), new AcceptableValueRange<float>(0f, 30f), new ConfigurationManagerAttributes { Order = 8940 }));
			RockThrowDamageBlunt = cfg.Bind(section, "(Rock Throw) DamageBlunt", 45f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.DamageBlunt"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 8930 }));
			RockThrowPushForce = cfg.Bind(section, "(Rock Throw) PushForce", 50f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.PushForce"), new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { Order = 8925 }));
			RockThrowStartDelay = cfg.Bind(section, "(Rock Throw) StartDelay", 0.5f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.StartDelay"), new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { Order = 8920 }));
			RockThrowDetectRange = cfg.Bind(section, "(Rock Throw) DetectRange", 40f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockThrow.DetectRange"), new AcceptableValueRange<float>(5f, 100f), new ConfigurationManagerAttributes { Order = 8910 }));

			// Splash entries start a new Order block at 8000, below the last rock-throw entry at
			// 8910.
			RockThrowSplashEnabled = cfg.Bind(section, "(Rock Splash) Enabled", true,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockSplash.Enabled"), null, new ConfigurationManagerAttributes { Order = 8000 }));
			RockThrowSplashRadius = cfg.Bind(section, "(Rock Splash) Radius", 6f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockSplash.Radius"), new AcceptableValueRange<float>(1f, 30f), new ConfigurationManagerAttributes { Order = 7990 }));
			RockThrowSplashDamage = cfg.Bind(section, "(Rock Splash) Damage", 40f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockSplash.Damage"), new AcceptableValueRange<float>(0f, 500f), new ConfigurationManagerAttributes { Order = 7980 }));
			RockThrowSplashPushForce = cfg.Bind(section, "(Rock Splash) PushForce", 35f,
				new ConfigDescription(LocalizationManager.Desc("Elder.RockSplash.PushForce"), new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { Order = 7975 }));
			RockThrowSplashVFX = cfg.Bind(section, "(Rock Splash) VFX", "fx_rock_hit",
				new ConfigDescription(LocalizationManager.Desc("Elder.RockSplash.VFX"), null, new ConfigurationManagerAttributes { Order = 7970 }));

			TreeSpawnEnabled = cfg.Bind(section, "(Tree Spawn) Enabled", true,
				new ConfigDescription(LocalizationManager.Desc("Elder.TreeSpawn.Enabled"), null, new ConfigurationManagerAttributes { Order = 7000 }));
			// The tree threshold's upper bound is 99, not 100 as for the rock throw and phase
			// message, so a file value of 100 is clamped to 99.
			TreeSpawnHealthThreshold = cfg.Bind(section, "(Tree Spawn) HPThreshold", 50f,
				new ConfigDescription(LocalizationManager.Desc("Elder.TreeSpawn.HPThreshold"), new AcceptableValueRange<float>(1f, 99f), new ConfigurationManagerAttributes { Order = 6990 }));
			TreeSpawnInterval = cfg.Bind(section, "(Tree Spawn) Interval", 20f,
				new ConfigDescription(LocalizationManager.Desc("Elder.TreeSpawn.Interval"), new AcceptableValueRange<float>(5f, 300f), new ConfigurationManagerAttributes { Order = 6980 }));
			// Count is an int clamped to 1–30, so a file value of 0 becomes 1.
			TreeCount = cfg.Bind(section, "(Tree Spawn) Count", 10,
				new ConfigDescription(LocalizationManager.Desc("Elder.TreeSpawn.Count"), new AcceptableValueRange<int>(1, 30), new ConfigurationManagerAttributes { Order = 6970 }));
			TreeSpawnRadius = cfg.Bind(section, "(Tree Spawn) Radius", 2f,
				new ConfigDescription(LocalizationManager.Desc("Elder.TreeSpawn.Radius"), new AcceptableValueRange<float>(1f, 10f), new ConfigurationManagerAttributes { Order = 6960 }));
			TreePrefab = cfg.Bind(section, "(Tree Spawn) Prefab", "Beech_small2",
				new ConfigDescription(LocalizationManager.Desc("Elder.TreeSpawn.Prefab"), null, new ConfigurationManagerAttributes { Order = 6950 }));
			// This detect range has a floor of 10, higher than the rock throw's floor of 5.
			TreePlayerDetectRange = cfg.Bind(section, "(Tree Spawn) DetectRange", 30f,
				new ConfigDescription(LocalizationManager.Desc("Elder.TreeSpawn.DetectRange"), new AcceptableValueRange<float>(10f, 100f), new ConfigurationManagerAttributes { Order = 6940 }));

			// The message text has no acceptable-value list, so any string is stored as written.
			PhaseMessage = cfg.Bind(section, "(Phase) Message", "",
				new ConfigDescription(LocalizationManager.Desc("Elder.Phase.Message"), null, new ConfigurationManagerAttributes { Order = 5000 }));
			PhaseMessageHP = cfg.Bind(section, "(Phase) MessageHP", 50f,
				new ConfigDescription(LocalizationManager.Desc("Elder.Phase.MessageHP"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 4990 }));
		}
	}
}
