/*
 * Spawns the Elder as gd_king at a chosen health percentage, drives it with console-style commands
 * and checks the printed log. It covers the shoot-triggered rock burst, the health threshold that
 * gates it, how death cancels it, and the timed tree rings around players.
 */
using System.Linq;

namespace BossAdd.Tests
{
    public class ElderTests : WorldTest
    {
        /// <summary>
        /// Summons and tree spawning stay off so their lines don't mix into the counts below; the
        /// tree case turns its own pattern back on.
        /// </summary>
        public ElderTests(GameWorldFixture f) : base(f)
        {
            Set("The Elder", "(Summon) Enabled", false);
            Set("The Elder", "(Tree Spawn) Enabled", false);
        }

        private Character Elder(float healthPct)
        {
            Character elder = Spawn("gd_king", 0, 20);
            // Elder(72) leaves 0.72 × max health, which the burst reports back as 72% in its start
            // line.
            elder.SetHealth(elder.GetMaxHealth() * healthPct / 100f);
            return elder;
        }

        [Fact]
        public void ShootBelowThresholdThrowsABurstOfRocksThatSplash()
        {
            // With default settings the threshold lies between 72% (the burst fires) and 90%
            // (nothing is thrown).
            Elder(72);
            Run("attack gd_king shoot", "wait 4");
            Assert.True(Printed("뿌리 발사 감지 → 버스트 시작 (체력 72%)"));
            Assert.Equal(3, Lines.Count(l => l.Contains("[Elder:돌던지기] 발사 완료")));
            Assert.True(Printed("[Elder:스플래시] 착탄 — 반경 6m, 1명 피격, 데미지 40"));
            Assert.True(Printed("+ fx_rock_hit(Clone)"));
        }

        [Fact]
        public void ShootAboveThresholdThrowsNothing()
        {
            Elder(90);
            Run("attack gd_king shoot", "wait 2");
            Assert.False(Printed("버스트 시작"));
        }

        [Fact]
        public void DeathCancelsOnlyARunningBurst()
        {
            // After 4 s the burst has already ended, so death cancels nothing; in the second run,
            // death at 0.6 s catches it after its first throw.
            Elder(72);
            Run("attack gd_king shoot", "wait 4", "die", "wait 0.1");
            Assert.False(Printed("[Elder:돌던지기] 코루틴"));

            Clear();
            Elder(72);
            Run("attack gd_king shoot", "wait 0.6", "die", "wait 3");
            Assert.True(Printed("[Elder:돌던지기] 코루틴 1개 취소"));
            Assert.Equal(1, Lines.Count(l => l.Contains("[Elder:돌던지기] 발사 완료")));
        }

        [Fact]
        public void TreeRingsGrowAroundPlayersAndStopAtDeath()
        {
            Set("The Elder", "(Tree Spawn) Enabled", true);
            Set("The Elder", "(Tree Spawn) Interval", 5);
            Character elder = Spawn("gd_king", 0, 20);
            // The first ring of 10 trees comes with the hit, a second ring after the 5 s interval,
            // and none after death.
            Hit(elder, 1300);
            Assert.True(Printed("'Player' 주변 나무 10그루 스폰 (반경 2m)"));
            Assert.Equal(10, Lines.Count(l => l.Contains("+ Beech_small2(Clone)")));
            Run("wait 5.2");
            Assert.Equal(20, Lines.Count(l => l.Contains("+ Beech_small2(Clone)")));
            Run("die", "wait 6");
            Assert.True(Printed("[Elder] 나무 스폰 코루틴 취소"));
            Assert.Equal(20, Lines.Count(l => l.Contains("+ Beech_small2(Clone)")));
        }
    }
}
