/*
 * Runs Moder (the Dragon prefab) through its added attacks and checks the log, player damage and
 * status effects. It covers a multi-hit air breath from a flying dragon, a ground breath that
 * swaps the game's hit for its own cone and push, a roar that marks players for a delayed
 * lightning strike, a forced roar when no one comes close, and shockwaves on landing and takeoff.
 * The constructor turns summons and shockwaves off; the shockwave cases turn them back on.
 */
using System.Linq;
using HarmonyLib;

namespace BossAdd.Tests
{
    public class ModerTests : WorldTest
    {
        public ModerTests(GameWorldFixture f) : base(f)
        {
            Set("Moder", "(Summon) Enabled", false);
            Set("Moder", "(Dragon Shockwave) Enabled", false);
        }

        private Character FlyingDragon(float z)
        {
            Character dragon = Spawn("Dragon", 0, z);
            // The 3 s wait lets the dragon get airborne before any attack.
            Run("fly Dragon on", "wait 3");
            return dragon;
        }

        private static int Count(string[] lines, string part) => lines.Count(l => l.Contains(part));

        [Fact]
        public void AirBreathFromAFlyingDragonsVolleyTicksForItsDuration()
        {
            FlyingDragon(12);
            Run("attack Dragon attack_shotgun", "wait 3.5");
            Assert.Equal(1, Count(Lines, "[Dragon:공중브레스] 다단히트 세션 시작"));
            Assert.Equal(1, Count(Lines, "+ vfx_dragon_coldbreath(Clone)"));
            // Seven ticks of 7 frost each over the session, matching the tick and hit counts in
            // its end line.
            Assert.Equal(7, Count(Lines, "Player(Clone) took 7 damage (frost 7)"));
            Assert.True(Printed("세션 종료 — 사유=DurationExpired, 틱 7회 적용, 명중 7회"));
        }

        [Fact]
        public void AirBreathNeedsItsMinimumAltitudeAndEndsOnLanding()
        {
            Character dragon = Spawn("Dragon", 0, 12);
            dragon.m_flying = true;
            // Flying is forced at 5 m height, below the 8 m minimum, so the breath is skipped.
            dragon.transform.position = new Vector3(0f, 5f, 12f);
            Run("attack Dragon attack_shotgun", "wait 1");
            Assert.True(Printed("[Dragon:공중브레스] 고도 미달 (5.0m / 8m) → 스킵"));
            Assert.False(Printed("다단히트 세션 시작"));

            Clear();
            FlyingDragon(12);
            // Landing 0.5 s into the session ends it with the landing reason.
            Run("attack Dragon attack_shotgun", "wait 0.5", "fly Dragon off", "wait 0.1");
            Assert.True(Printed("세션 종료 — 사유=IsFlying=false(착지)"));
        }

        [Fact]
        public void GroundBreathReplacesTheGamesHitsWithItsOwnCone()
        {
            Spawn("Dragon", 0, 6);
            Run("attack Dragon attack_breath", "wait 0.4");
            Assert.True(Printed("[지상브레스:원본데미지] vanilla 단발 기준 데미지(레벨/스킬 배율 적용 전) = 60.0"));
            // The game's own hit deals 0, yet the player is pushed (squared speed above 1) and
            // settles within 0.4 s. The cone then lands six 8-frost ticks, and the base damage of
            // 60 is logged only once.
            Assert.True(Printed("Player(Clone) took 0 damage (none)"));
            Assert.True(Player.m_localPlayer.GetComponent<Rigidbody>().velocity.sqrMagnitude > 1f);
            Run("wait 0.4");
            Assert.True(Player.m_localPlayer.GetComponent<Rigidbody>().velocity.sqrMagnitude < 1f);
            Run("wait 2");
            Assert.Equal(6, Count(Lines, "Player(Clone) took 8 damage (frost 8)"));
            Assert.Equal(1, Count(Lines, "[지상브레스:원본데미지]"));
        }

        [Fact]
        public void RoarMarksPlayersAndStrikesThemAfterTheDelay()
        {
            Set("Moder", "(Dragon Fear) Message", "Moder roars!");
            Spawn("Dragon", 0, 20);
            Run("attack Dragon attack_taunt", "wait 1");
            Assert.True(Printed("[MessageHud] Center: Moder roars!"));
            // The strike is due 1.5 s after the mark. At 1 s no lightning exists; by 2 s it has
            // struck the player's spot at the origin for 80, added the shock effect and left a
            // stomp scaled to 8.
            Assert.True(Printed("낙뢰 예고 — HP:100%, 대상 1명, 1.5s 후 발동"));
            Assert.False(Printed("+ lightningAOE"));
            Run("wait 1");
            Assert.True(Printed("+ lightningAOE(Clone) at (0.0, 0.0, 0.0)"));
            Assert.True(Printed("took 80 damage (pierce 20, lightning 60)"));
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("DragonFearShock".GetStableHashCode()));
            GameObject stomp = Object.FindObjectsOfType<GameObject>().Single(g => g.name == "fx_eikthyr_stomp(Clone)");
            Assert.Equal(8f, stomp.transform.localScale.x, 2);
        }

        [Fact]
        public void DragonKeptAtRangeRoarsByItself()
        {
            Spawn("Dragon", 0, 20);
            // With the player 20 m away no one is close; the forced roar fires between 7 s and 8.5
            // s, after 8.0 s without a close player.
            Run("wait 7");
            Assert.False(Printed("근접 회피(카이팅) 감지"));
            Run("wait 1.5");
            Assert.True(Printed("근접 회피(카이팅) 감지 — 8.0s간 근접 플레이어 없음, 강제 발동"));
            Assert.True(Printed("[Dragon:피어] 낙뢰 예고"));
        }

        [Fact]
        public void LandingSendsAShockwaveThatHitsEachPlayerOnce()
        {
            Set("Moder", "(Dragon Shockwave) Enabled", true);
            // Takeoff is off, so no ring comes at takeoff; landing sends one from the dragon's
            // ground spot, and the player is hit once for 40.
            Set("Moder", "(Dragon Shockwave) TakeoffEnabled", false);
            NewNetworkSession();
            FlyingDragon(12);
            Assert.False(Printed("+ ExpandingRingVFX"));
            Run("fly Dragon off", "wait 4");
            Assert.True(Printed("+ ExpandingRingVFX at (0.0, 0.0, 12.0)"));
            Assert.True(Printed("+ vfx_gdking_stomp(Clone) at (0.0, 0.0, 12.0)"));
            Assert.Equal(1, Count(Lines, "Player(Clone) took 40 damage (blunt 40)"));
        }

        [Fact]
        public void TakeoffShockwaveSparesADodgingPlayer()
        {
            Set("Moder", "(Dragon Shockwave) Enabled", true);
            FlyingDragon(12);
            Assert.True(Printed("+ ExpandingRingVFX at (0.0, 0.1, 12.0)"));
            Assert.Equal(1, Count(Lines, "Player(Clone) took 40 damage (blunt 40)"));

            Clear();
            // With dodging on during takeoff, the ring still spawns but deals no damage.
            SetDodge(true);
            FlyingDragon(12);
            SetDodge(false);
            Assert.True(Printed("+ ExpandingRingVFX"));
            Assert.Equal(0, Count(Lines, "took 40 damage"));
        }

        [Fact]
        public void IceProjectileLosesItsEikthyrSpawnAndImpactParts()
        {
            GameObject ice = ZNetScene.instance.GetPrefab("dragon_ice_projectile");
            Assert.Null(AccessTools.Field(typeof(Projectile), "m_spawnOnHit").GetValue(ice.GetComponent<Projectile>()));
            Assert.Null(ice.GetComponent<ImpactEffect>());
        }
    }
}
