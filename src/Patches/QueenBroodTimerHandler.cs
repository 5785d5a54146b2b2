/*
 * Summons brood around a living Seeker Queen at a fixed interval, from a Tick meant to run every
 * frame. Once the interval has passed, it finds the first living SeekerQueen, requires this peer
 * to own her and her to be within 100 units of the local player, then calls DoSummon with the
 * timer settings and no message.
 */
using UnityEngine;

// SeekerQueen: 타이머 방식 조합충 소환

namespace bossadd.Patches
{
    internal static class QueenBroodTimerHandler
    {
        /// <summary>
        /// The -999 start makes the first check pass at once: at Time.time 5 with a 60 s interval,
        /// 5 − (−999) = 1004 ≥ 60.
        /// </summary>
        private static float s_lastSummonTime = -999f;

        /// <summary>
        /// 매 프레임 호출되는 static 진입점.
        /// </summary>
        public static void Tick()
        {
            if (!QueenConfig.BroodTimerEnabled.Value)
                return;

            float interval = QueenConfig.BroodTimerInterval.Value;
            float now      = Time.time;

            // Once the interval has elapsed, the checks below repeat every frame until a summon
            // happens, because the timestamp changes only then.
            if (now - s_lastSummonTime < interval)
                return;

            Character queen = FindQueen();
            // Only the peer that owns the queen summons, so nearby clients do not each add a ring.
            if (queen == null || queen.IsDead() || !queen.IsOwner())
                return;
            if (Player.m_localPlayer == null)
                return;
            // Distance is measured to the local player only.
            if (Vector3.Distance(queen.transform.position,
                                 Player.m_localPlayer.transform.position) > 100f)
                return;

            // The time is recorded before DoSummon, so a summon that fails, for example because
            // the prefab is missing, still waits a full interval.
            s_lastSummonTime = now;

            QueenBroodSummonHelper.DoSummon(
                queen,
                QueenConfig.BroodTimerCount.Value,
                QueenConfig.BroodTimerLevel.Value,
                QueenConfig.BroodTimerScale.Value,
                QueenConfig.BroodTimerPrefab.Value,
                QueenConfig.BroodTimerVFX.Value,
                "");

            Plugin.Log.LogInfo(string.Format(
                "[더 퀸:타이머 소환] {0} x{1}",
                QueenConfig.BroodTimerPrefab.Value,
                QueenConfig.BroodTimerCount.Value));
        }

        private static Character FindQueen()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) == "SeekerQueen") return c;
            }
            return null;
        }
    }
}
