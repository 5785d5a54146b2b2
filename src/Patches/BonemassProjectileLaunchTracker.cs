/*
 * Records each projectile's launch time and position by instance ID. IsWithinGrace returns true
 * while the projectile is under 0.2 s old or within 8 m of its launch point. For example, at 0.1 s
 * and 20 m it is true, and at 0.3 s and 10 m it is false. An ID that was never recorded, or was
 * removed with Forget, always returns false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class BonemassProjectileLaunchTracker
    {
        private const float GraceTime = 0.2f;
        private const float GraceDistance = 8f;

        private static readonly Dictionary<int, LaunchInfo> s_launches = new Dictionary<int, LaunchInfo>();

        public static void Record(int projInstanceId, Vector3 spawnPos)
        {
            // Recording the same ID again restarts its grace window from the current time and
            // position.
            s_launches[projInstanceId] = new LaunchInfo { Time = UnityEngine.Time.time, Position = spawnPos };
        }

        /// <summary>발사 직후(시간 또는 거리 기준 유예 범위 안)인지 판정.</summary>
        public static bool IsWithinGrace(int projInstanceId, Vector3 currentPos)
        {
            if (!s_launches.TryGetValue(projInstanceId, out LaunchInfo info)) return false;
            bool withinTime = UnityEngine.Time.time - info.Time < GraceTime;
            bool withinDistance = Vector3.Distance(currentPos, info.Position) < GraceDistance;
            return withinTime || withinDistance;
        }

        public static void Forget(int projInstanceId)
        {
            s_launches.Remove(projInstanceId);
        }

        private struct LaunchInfo
        {
            public float Time;
            public Vector3 Position;
        }
    }
}
