/*
 * Checks the mod's Eikthyr changes with the player at the origin and Eikthyr spawned a given
 * distance along z. It covers a horn swing that launches the player, lightning called by stomps
 * below a health threshold outside a safe radius, a stepped and timed troll summon, and the
 * Shocked effect kept through a clean block. Results are read from printed log lines and world
 * state. The constructor turns the summon off, and only the summon test turns it back on.
 */
using System.Linq;
using UnityEngine;

namespace BossAdd.Tests
{
    public class EikthyrTests : WorldTest
    {
        public EikthyrTests(GameWorldFixture f) : base(f) { Set("Eikthyr", "(Summon) Enabled", false); }

        [Fact]
        public void HornSwingLaunchesThePlayerUpAndAway()
        {
            Spawn("Eikthyr", 0, 3);
            Run("attack Eikthyr attack1", "wait 0.5");
            Assert.True(Printed("[HornLaunch] 'Player' 발사!"));
            // Eikthyr is 3 m along +z, so a velocity of 12 up and 15 along -z throws the player up
            // and away from it.
            Assert.True(Printed("vel=(0.0, 12.0, -15.0)"));
        }

        [Fact]
        public void HornLaunchSparesBlockersUnlessSetAndAlwaysDodgers()
        {
            Spawn("Eikthyr", 0, 3);
            Run("block on", "attack Eikthyr attack1", "wait 1.5");
            Assert.False(Printed("발사!"));
            Assert.True(Printed("블록/패링 중 — 발사 스킵"));
            Clear();
            // With AffectsBlocking on, a blocking player is launched too. "block off" afterwards
            // lowers the guard before the dodge phase.
            Set("Eikthyr", "(Horn Attack) AffectsBlocking", true);
            Spawn("Eikthyr", 0, 3);
            Run("block on", "attack Eikthyr attack1", "wait 0.5", "block off");
            Assert.True(Printed("발사!"));

            Clear();
            Spawn("Eikthyr", 0, 3);
            // AffectsBlocking is still on here, yet a dodging player is not launched, so dodging
            // spares the player whatever that setting is.
            SetDodge(true);
            Run("attack Eikthyr attack1", "wait 0.5");
            SetDodge(false);
            Assert.False(Printed("발사!"));
        }

        /// <summary>Eikthyr at 48% health, z metres from the player, stomps; every stomp calls lightning.</summary>
        private void StompBelowThreshold(float z)
        {
            Set("Eikthyr", "(Lightning) ProcChance", 100);
            // 240 is 48% of Eikthyr's 500 health, and a proc chance of 100 makes this stomp call
            // lightning.
            Spawn("Eikthyr", 0, z).SetHealth(240);
            Run("attack Eikthyr stomp");
        }

        [Fact]
        public void StompBelowThresholdCallsLightningOnPlayersOutsideTheSafeZone()
        {
            Set("Eikthyr", "(Lightning) Count", 2);
            StompBelowThreshold(15);
            // At 0.4 s the strike is announced but nothing has landed. By 1.6 s it lands on the
            // player at the origin, deals 50 lightning damage and applies Burning.
            Run("wait 0.4");
            Assert.True(Printed("[Phase2] 번개 공격 발동!"));
            Assert.False(Printed("+ lightningAOE"));
            Run("wait 1.2");
            Assert.True(Printed("+ lightningAOE(Clone) at (0.0, 0.0, 0.0)"));
            Assert.True(Printed("took 50 damage (lightning 50)"));
            Assert.True(Printed("Burning 상태이상=부여됨"));
            // A Count of 2 gives exactly two numbered strike lines.
            Assert.Equal(2, Lines.Count(l => l.Contains("[Phase2] 번개 #")));
        }

        [Fact]
        public void LightningSparesPlayersInsideTheSafeZoneAndStopsAtDeath()
        {
            // At 5 m the player is inside the safe zone, so lightning is announced but never
            // lands.
            StompBelowThreshold(5);
            Run("wait 2");
            Assert.True(Printed("[Phase2] 번개 공격 발동!"));
            Assert.False(Printed("+ lightningAOE"));

            Clear();
            StompBelowThreshold(15);
            // The player's death half a second in cancels the coroutine before any strike lands.
            Run("wait 0.5", "die", "wait 2");
            Assert.True(Printed("[Phase2] 코루틴 취소"));
            Assert.False(Printed("+ lightningAOE"));
        }

        [Fact]
        public void SummonsFollowStepsSpecialTimerGraceCapAndBlock()
        {
            Set("Eikthyr", "(Summon) Enabled", true);
            Set("Eikthyr", "(Summon) TimerInterval", 5);
            Character boss = Spawn("Eikthyr", 0, 10);
            Hit(boss, 30);
            Host.Wait(2f);
            Assert.Empty(Living("Troll"));
            Host.Wait(1.2f);
            // The 30 damage crosses a step. Nothing spawns by 2 s, and there are two trolls by 3.2
            // s.
            Assert.Equal(2, Living("Troll").Count);
            Assert.Equal("9", boss.GetComponent<ZNetView>().GetZDO().GetString("bossadd_eik_steps", ""));

            // 30 + 230 = 260 of 500 leaves 240, the same 48% that StompBelowThreshold sets. This
            // fires the special summon with its explosion vfx, sets bossadd_eik_special and brings
            // the trolls to five.
            Hit(boss, 230);
            Host.Wait(0.1f);
            Assert.True(Printed("스페셜 소환 발동!"));
            Assert.True(Printed("+ vfx_GodExplosion(Clone)"));
            Assert.True(boss.GetComponent<ZNetView>().GetZDO().GetBool("bossadd_eik_special"));
            Assert.Equal(5, Living("Troll").Count);

            // While the player is dead the trolls are gone and the 5 s timer does not fire. After
            // respawn it fires again within 6 s.
            Run("die", "wait 6");
            Assert.Empty(Living("Troll"));
            Assert.False(Printed("[EikthyrSummon] 타이머 트리거"));
            Run("respawn", "wait 0.1");
            Assert.Empty(Living("Troll"));
            Run("wait 6");
            Assert.True(Printed("[EikthyrSummon] 타이머 트리거"));
            // With MaxTotal at 2 the next timer wave is skipped and logged as 2/2. Killing Eikthyr
            // then removes its trolls within 0.1 s.
            Set("Eikthyr", "(Summon) MaxTotal", 2);
            Run("wait 5");
            Assert.True(Printed("소환 생략 - 최대 수 초과 (2/2)"));
            Hit(boss, 1000);
            Host.Wait(0.1f);
            Assert.Empty(Living("Troll"));
        }

        [Fact]
        public void ShockedIsATaredCopyThatACleanBlockKeeps()
        {
            var shock = ObjectDB.instance.GetStatusEffect("DragonFearShock".GetStableHashCode()) as SE_Stats;
            Assert.Equal("Shocked", shock.m_name);
            Assert.Equal(bossadd.ModerConfig.FearShockDuration.Value, shock.m_ttl);
            // The lifetime and slow come from the mod's config. A slow of 30 percent gives a speed
            // modifier of -0.3.
            Assert.Equal(-bossadd.ModerConfig.FearShockSlowPercent.Value / 100f, shock.m_speedModifier, 3);

            BlockedHitWith(Spawn("Eikthyr", 0, 3), shock.NameHash());
            // The blocked hit logs 5 blocked damage, yet the player still has the effect.
            Assert.True(Printed("blocked 5 damage"));
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect(shock.NameHash()));
        }
    }
}
