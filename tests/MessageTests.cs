/*
 * Checks HP-threshold messages. Yagluth's beam message shows once when health falls past 80% and
 * latches in the ZDO key bossadd_hpmsg_yagluth_beam, so HasReached stays true after a full heal
 * unless the General latch setting is off. The Elder's phase message has no such latch and shows
 * again after a heal.
 */
using bossadd;
using Xunit;

namespace BossAdd.Tests
{
    public class MessageTests : WorldTest
    {
        public MessageTests(GameWorldFixture f) : base(f) { }

        /// <summary>
        /// Current health as a percentage of maximum, the value HasReached compares with 80.
        /// </summary>
        private static float Pct(Character c) => c.GetHealth() / c.GetMaxHealth() * 100f;

        [Fact]
        public void ThresholdMessageShowsOnceAndTheLatchOutlivesAHeal()
        {
            Set("Yagluth", "(Beam) HPThreshold", 80);
            Set("Yagluth", "(Beam) HPThresholdMessage", "The beam burns hotter");
            Character boss = Spawn("GoblinKing", 20, 0);
            Host.Wait(0.6f);
            Assert.False(HPThresholdLatchState.HasReached(boss, "yagluth_beam", Pct(boss), 80f));
            Hit(boss, 2500);
            Host.Wait(0.6f);
            // The second hit lands while health is already below 80% and must not repeat the
            // message.
            Hit(boss, 100);
            Host.Wait(0.6f);
            Assert.Single(Lines, l => l.Contains("[MessageHud] Center: The beam burns hotter"));
            Assert.True(boss.GetComponent<ZNetView>().GetZDO().GetBool("bossadd_hpmsg_yagluth_beam"));

            boss.Heal(boss.GetMaxHealth());
            Assert.True(HPThresholdLatchState.HasReached(boss, "yagluth_beam", Pct(boss), 80f));
            Set("General", "(HP Threshold) Latch", false);
            // With the latch off, only the live percentage counts: after the heal it is 100, so 80
            // is not reached.
            Assert.False(HPThresholdLatchState.HasReached(boss, "yagluth_beam", Pct(boss), 80f));
        }

        [Fact]
        public void PhaseMessageShowsForTheElderAndAgainAfterAHeal()
        {
            Set("The Elder", "(Phase) Message", "The Elder is enraged");
            Set("The Elder", "(Tree Spawn) Enabled", false);
            Character boss = Spawn("gd_king", -20, 0);
            Hit(boss, 1300);
            Host.Wait(0.6f);
            Assert.Single(Lines, l => l.Contains("[MessageHud] Center: The Elder is enraged"));
            boss.Heal(boss.GetMaxHealth());
            Host.Wait(0.6f);
            Hit(boss, 1300);
            Host.Wait(0.6f);
            Assert.Equal(2, System.Array.FindAll(Lines, l => l.Contains("[MessageHud] Center: The Elder is enraged")).Length);
        }
    }
}
