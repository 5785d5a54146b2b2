/*
 * Checks that the local player's death sets SummonBlocked, removes Eikthyr's trolls (even one
 * owned by another peer) and stops new ones. It also checks that a respawn clears what is left and
 * lifts the block about 3 s later.
 */
using System.Linq;
using BossAddExample;
using Xunit;

namespace BossAdd.Tests
{
    public class RespawnTests : WorldTest
    {
        public RespawnTests(GameWorldFixture f) : base(f) { }

        private static bool Blocked => bossadd.Plugin.SummonBlocked;
        private static int Trolls => Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && c.name.StartsWith("Troll"));

        [Fact]
        public void DeathBlocksEikthyrSummonsAndRespawnDespawnsThemThenLifts()
        {
            // A 1 s timer interval puts trolls in the world within 4.5 s.
            Run("set Eikthyr \"(Summon) TimerInterval\" 1", "spawn Eikthyr 0 10", "wait 4.5");
            Assert.True(Trolls > 0);
            // A summon that another client spawned goes from the world too, not only here.
            ZDO other = Character.GetAllCharacters().First(c => c.name.StartsWith("Troll")).GetComponent<ZNetView>().GetZDO();
            other.SetOwner(2);
            Run("die", "wait 0.1");
            Assert.False(other.IsValid());
            Assert.True(Blocked);
            int trolls = Trolls;
            Run("wait 3");
            Assert.Equal(trolls, Trolls);

            Run("respawn", "wait 0.1");
            Assert.Equal(0, Trolls);
            Assert.True(Blocked);
            Run("wait 3.1");
            Assert.False(Blocked);
            Assert.True(Printed("[EikthyrSummon] 소환 차단 해제 — 전투 재개"));
            Run("set Eikthyr \"(Summon) TimerInterval\" 30");
        }

        [Fact]
        public void DeathSoonAfterRespawnKeepsTheBlock()
        {
            // The second death, 1 s after respawning, comes before the block would lift, and the
            // block holds; only the next respawn lifts it.
            Run("die", "wait 0.1", "respawn", "wait 1", "die", "wait 3");
            Assert.True(Blocked);
            Run("respawn", "wait 3.1");
            Assert.False(Blocked);
        }
    }
}
