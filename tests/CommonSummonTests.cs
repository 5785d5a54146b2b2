/*
 * Covers the summon system shared by bosses, using Bonemass with its split summon off and a 1 s
 * spawn delay. It tests health steps, a one-off special summon, a timer, a cap on the total, and
 * the cleanup of a boss's minions at its death. Summoned creatures are tied to their boss by its
 * ZDOID under bossadd_common_summon_owner. The boss's ZDO records which summons have fired, so
 * they do not fire again.
 */
using System.Linq;
using BossAddExample;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    public class CommonSummonTests : WorldTest
    {
        public CommonSummonTests(GameWorldFixture f) : base(f)
        {
            Set("Bonemass", "(Split Summon) Enabled", false);
            Set("Bonemass", "(Summon) SpawnDelay", 1);
        }

        /// <summary>
        /// Returns the character's networked ZDO, where both the owner link and the boss's summon
        /// progress are stored.
        /// </summary>
        private static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void EachHealthStepSummonsOnceAroundTheBossAfterTheEffect()
        {
            Character boss = Spawn("Bonemass", 0, 10);
            Hit(boss, 50);
            // Because of the 1 s delay nothing has spawned at 0.5 s, and three skeletons stand by
            // 1.2 s.
            Host.Wait(0.5f);
            Assert.Empty(Living("Skeleton"));
            Host.Wait(0.7f);
            var skeletons = Living("Skeleton");
            Assert.Equal(3, skeletons.Count);
            Assert.All(skeletons, s =>
            {
                // Each skeleton must be within 8 m of the boss, with 0.01 m allowed for float
                // error.
                Assert.True(Vector3.Distance(s.transform.position, boss.transform.position) <= 8.01f);
                Assert.Equal(boss.GetZDOID(), Zdo(s).GetZDOID("bossadd_common_summon_owner"));
                Assert.Equal(1, s.GetLevel());
            });
            // After this first step, the boss's ZDO holds "4" under bossadd_bsm_steps.
            Assert.Equal("4", Zdo(boss).GetString("bossadd_bsm_steps", ""));

            // A second 50 damage fires no new wave, so the count stays at 3.
            Hit(boss, 50);
            Host.Wait(1.5f);
            Assert.Equal(3, Living("Skeleton").Count);
        }

        [Fact]
        public void MaxTotalCapsTheMinionsNearTheBoss()
        {
            Set("Bonemass", "(Summon) MaxTotal", 4);
            Character boss = Spawn("Bonemass", 0, 10);
            Hit(boss, 50);
            Host.Wait(1.2f);
            // This step's wave would take the count to 6, but the cap of 4 lets only one through.
            // The next step adds none and logs the skip with 4/4.
            Hit(boss, 1000);
            Host.Wait(1.2f);
            Assert.Equal(4, Living("Skeleton").Count);
            Hit(boss, 1000);
            Host.Wait(1.2f);
            Assert.Equal(4, Living("Skeleton").Count);
            Assert.True(Printed("생략 - 최대 수 초과 (4/4)"));
        }

        [Fact]
        public void SpecialSummonFiresOnceAtItsThreshold()
        {
            Character boss = Spawn("Bonemass", 0, 10);
            // 2600 damage leaves 48% health and calls one level-3 Draugr_Elite. The ZDO flag
            // bossadd_bsm_special then blocks a second one on later hits.
            Hit(boss, 2600);
            Host.Wait(1.2f);
            Assert.Single(Living("Draugr_Elite"));
            Assert.Equal(3, Living("Draugr_Elite")[0].GetLevel());
            Assert.True(Zdo(boss).GetBool("bossadd_bsm_special"));
            Hit(boss, 500);
            Host.Wait(1.2f);
            Assert.Single(Living("Draugr_Elite"));
        }

        [Fact]
        public void TimerSummonsOnlyInTimerOrBothMode()
        {
            Set("Bonemass", "(Summon) TimerInterval", 1);
            Spawn("Bonemass", 0, 10);
            // In the trigger mode in force before the change, the 1 s timer spawns nothing in 3 s
            // without damage. Switching to Timer brings at least one wave of three by 3.2 s.
            Host.Wait(3f);
            Assert.Empty(Living("Skeleton"));
            Set("Bonemass", "(Summon) TriggerMode", "Timer");
            Host.Wait(3.2f);
            Assert.True(Living("Skeleton").Count >= 3);
            Assert.True(Printed("[타이머 1초]"));
        }

        [Fact]
        public void BossDeathKillsOnlyItsOwnMinionsAfterTheEffect()
        {
            Character boss = Spawn("Bonemass", 0, 10);
            Character other = Spawn("Bonemass", 40, 40);
            Hit(boss, 50);
            Hit(other, 50);
            Host.Wait(1.2f);
            // Each boss's first step brings three skeletons, six in all.
            Assert.Equal(6, Living("Skeleton").Count);
            Hit(boss, 10000);
            Host.Wait(0.1f);
            // The summon effect is spawned at the boss's death. After 2.5 s only the other boss's
            // three remain, linked to it by owner ZDOID.
            Assert.Contains(Lines, l => l.Contains("+ fx_summon_skeleton(Clone)"));
            Host.Wait(2.5f);
            var left = Living("Skeleton");
            Assert.Equal(3, left.Count);
            Assert.All(left, s => Assert.Equal(other.GetZDOID(), Zdo(s).GetZDOID("bossadd_common_summon_owner")));
        }
    }
}
