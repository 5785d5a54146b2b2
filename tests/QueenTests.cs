/*
 * Checks the Seeker Queen's added summons and poison zones. A breath effect named in settings
 * summons a brute at its spot, and each health step lost calls a brood once. A timer calls a brood
 * while a player is near, and a poison field leaves zones that hurt the local player until they
 * expire or the queen dies. Timed and breath summons act only on the peer that owns the queen.
 */
using System.Linq;

namespace BossAdd.Tests
{
    public class QueenTests : WorldTest
    {
        /// <summary>
        /// Every summon source is off by default here; each case turns on only its own.
        /// </summary>
        public QueenTests(GameWorldFixture f) : base(f)
        {
            Set("The Queen", "(Summon) Enabled", false);
            Set("The Queen", "(Timer Summon) Enabled", false);
            Set("The Queen", "(Poison Field) Enabled", false);
        }

        private static int Count(string[] lines, string part) => lines.Count(l => l.Contains(part));

        [Fact]
        public void NamedBreathEffectSummonsAtItsPosition()
        {
            Set("The Queen", "(Breath Summon) VFXTrigger", "vfx_seeker_queen_breath");
            Set("The Queen", "(Breath Summon) Chance", 100);
            Set("The Queen", "(Breath Summon) Scale", 2);
            // DebugScan logs each effect list it finds, with its position.
            Set("The Queen", "(Breath Summon) DebugScan", true);
            Spawn("SeekerQueen", 0, 10);
            Run("attack SeekerQueen attack_breath", "wait 0.6");
            Assert.True(Printed("[더 퀸:브레스 스캔] EffectList 'vfx_seeker_queen_breath' @ (0.0, 0.0, 10.0)"));
            Character brute = Living("SeekerBrute").Single();
            // The brute lands between 1 m and about 3 m from the breath point, at scale 2 and
            // level 1.
            Assert.InRange(Vector3.Distance(brute.transform.position, new Vector3(0f, 0f, 10f)), 1f, 3.01f);
            Assert.Equal(2f, brute.transform.localScale.x, 3);
            Assert.Equal(1, brute.GetLevel());

            // Another peer owns the queen: that peer summons, this one only sees the breath.
            Living("SeekerQueen").Single().GetComponent<ZNetView>().GetZDO().SetOwner(2);
            // The scan still sees the second breath, but no second brute appears.
            Run("wait 3", "attack SeekerQueen attack_breath", "wait 0.6");
            Assert.Equal(2, Count(Lines, "EffectList 'vfx_seeker_queen_breath'"));
            Assert.Single(Living("SeekerBrute"));
        }

        [Fact]
        public void BreathSummonStaysOffWithoutATrigger()
        {
            Spawn("SeekerQueen", 0, 10);
            Run("attack SeekerQueen attack_breath", "wait 0.6");
            Assert.Empty(Living("SeekerBrute"));
        }

        [Fact]
        public void EachHealthStepLostSummonsABroodOnce()
        {
            Character queen = Spawn("SeekerQueen", 0, 10);
            Hit(queen, 100);
            Assert.Empty(Living("Seeker"));
            Hit(queen, 6400);
            // The 6400 hit crosses two steps at once: two messages, with three seekers for each.
            Assert.Equal(6, Living("Seeker").Count);
            Assert.Equal(2, Count(Lines, "[MessageHud] Center: The Queen calls her brood!"));
            queen.Heal(6000);
            // After the heal, losing 3600 again takes the net loss only to 4100, short of the 6500
            // already reached, so no brood comes. Another 6400 (net 10500) crosses one new step
            // and adds three more seekers.
            Hit(queen, 3600);
            Assert.Equal(6, Living("Seeker").Count);
            Hit(queen, 6400);
            Assert.Equal(9, Living("Seeker").Count);
        }

        [Fact]
        public void TimerBroodComesEveryIntervalWhileTheQueenIsNear()
        {
            Set("The Queen", "(Timer Summon) Enabled", true);
            Set("The Queen", "(Timer Summon) Interval", 5);
            Spawn("SeekerQueen", 0, 150);
            // At 150 m the queen is too far, so no brood comes in 6 s; at 50 m one comes at once,
            // and the next about 5 s later.
            Run("wait 6");
            Assert.Empty(Living("Seeker"));
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 100f);
            Run("wait 0.1");
            Assert.Equal(2, Living("Seeker").Count);
            Run("wait 4.5");
            Assert.Equal(2, Living("Seeker").Count);
            Run("wait 0.6");
            Assert.Equal(4, Living("Seeker").Count);
            // Only the peer that owns the queen keeps the timer.
            Living("SeekerQueen").Single().GetComponent<ZNetView>().GetZDO().SetOwner(2);
            Run("wait 5.1");
            Assert.Equal(4, Living("Seeker").Count);
        }

        [Fact]
        public void QueenLeavesPoisonZonesThatHurtUntilTheyExpireOrSheDies()
        {
            Set("The Queen", "(Poison Field) Enabled", true);
            Set("The Queen", "(Poison Field) MoveInterval", 5);
            Set("The Queen", "(Poison Field) MaxZones", 2);
            Set("The Queen", "(Summon) Enabled", false);
            Character other = Spawn("Player", 2, 0);
            Character queen = Spawn("SeekerQueen", 0, 10);
            queen.m_walkSpeed = 10f;
            // Three zones are laid in 2.5 s, with MaxZones at 2.
            Run("move SeekerQueen 0 -10", "wait 2.5");
            // Another player's own client deals that player's ticks.
            Assert.Equal(300f, other.GetHealth());
            Assert.False(other.GetSEMan().HaveStatusEffect("Poison".GetStableHashCode()));
            Assert.Equal(3, Count(Lines, "[더 퀸:독 장판] 독 장판 생성"));
            Assert.Equal(2, Count(Lines, "(현재 2개)"));
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("Poison".GetStableHashCode()));
            Hit(queen, 1e6f);
            Run("wait 0.1");
            Player.m_localPlayer.GetSEMan().RemoveAllStatusEffects(true);
            Run("wait 3");
            // Once the queen is dead and the poison is cleared, 3 more seconds bring no new
            // poison.
            Assert.False(Player.m_localPlayer.GetSEMan().HaveStatusEffect("Poison".GetStableHashCode()));
        }
    }
}
