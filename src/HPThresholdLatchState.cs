/*
 * Decides whether a boss has reached an HP threshold, counting a saved per-ability flag in its ZDO
 * as reached when latching is on. Bind must run before HasReached, which reads Enabled.Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace bossadd
{
	public static class HPThresholdLatchConfig
	{
		public static ConfigEntry<bool> Enabled { get; private set; } = null!;

		public static void Bind(ConfigFile cfg)
		{
			Enabled = cfg.Bind("General", "(HP Threshold) Latch", true, new ConfigDescription(LocalizationManager.Desc("General.HPThresholdLatch"), null, new ConfigurationManagerAttributes { Order = 9999 }));
		}
	}

	/// <summary>
	/// HP 임계 도달을 잠금래치로 판정한다. 래치가 켜져 있으면 보스 ZDO 에 기록된
	/// "bossadd_hpmsg_{abilityKey}" 값이 true 인 경우 HP 가 회복되어도 도달한 것으로 본다.
	/// </summary>
	public static class HPThresholdLatchState
	{
		public static bool HasReached(Character boss, string abilityKey, float hpPct, float threshold)
		{
			// hpPct and threshold are compared directly, so callers must pass both on the same
			// scale.
			bool r = hpPct <= threshold;
			if (!HPThresholdLatchConfig.Enabled.Value)
				return r;
			ZDO zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
			if (zdo == null)
				return r;
			return r || zdo.GetBool("bossadd_hpmsg_" + abilityKey, false);
		}
	}
}
