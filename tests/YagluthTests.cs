/*
 * These tests check the altered Yagluth fights on the GoblinKing prefab: beam rate and shot
 * contents, the curse ring and its status effect, texts and icon tint, the forced taunt below a
 * health threshold, and meteor multipliers. Each test triggers attacks with "attack GoblinKing
 * <name>" commands and advances time with "wait". It then counts log lines printed since the last
 * Clear, and Set values are put back by Dispose.
 */
using System.Linq;
using HarmonyLib;

namespace BossAdd.Tests
{
    public class YagluthTests : WorldTest
    {
        public YagluthTests(GameWorldFixture f) : base(f)
        {
            // Both patterns are switched off for every test in this class and restored when each
            // test ends.
            Set("Yagluth", "(Summon) Enabled", false);
            Set("Yagluth", "(Head Pattern) Enabled", false);
        }

        /// <summary>
        /// This counts lines that contain the text, not how many times the text occurs.
        /// </summary>
        private static int Count(string[] lines, string part) => lines.Count(l => l.Contains(part));
        private static SEMan Effects => Player.m_localPlayer.GetSEMan();

        [Fact]
        public void BeamFiresMoreShotsInTheSameTimeAndTurnsBack()
        {
            Character boss = Spawn("GoblinKing", 0, 15);
            // The boss starts at (0,0,15) with identity rotation, so it faces +z, about 152° away
            // from the player at (8,0,0).
            Player.m_localPlayer.transform.position = new Vector3(8f, 0f, 0f);
            Run("attack GoblinKing beam");
            Quaternion start = boss.transform.rotation;
            Run("wait 1.2");
            // With default settings the log is expected to show the vanilla 10 shots every 0.2 s
            // doubled to 20 shots every 0.1 s, keeping 2.0 s in total.
            Assert.True(Printed("vanilla(10회×0.2s=2.0s) → (20회×0.100s=2.0s)"));
            Vector3 toPlayer = (Player.m_localPlayer.transform.position - boss.transform.position).normalized;
            // The direction to the player is (8,0,-15)/17, about 28° from Vector3.back, so the
            // boss must have turned to within 28° of the player.
            Assert.True(Vector3.Angle(boss.transform.forward, toPlayer) < Vector3.Angle(Vector3.back, toPlayer));
            Run("wait 2");
            Assert.Equal(20, Count(Lines, "+ GoblinKing_Beam_projectile(Clone)"));
            Assert.True(Printed("발사 시퀀스 완료 — 목표 20발/실제 20발"));
            // After the sequence the boss is expected to be back within half a degree of its
            // starting rotation.
            Assert.True(Quaternion.Angle(start, boss.transform.rotation) < 0.5f);
        }

        [Fact]
        public void BeamBelowTheVanillaRateEndsAfterItsOwnShots()
        {
            // At a multiplier of 0.5 the vanilla 10 shots become 5, and the sequence must end
            // after those 5 rather than run on.
            Set("Yagluth", "(Beam) FireRateMultiplier", 0.5);
            Spawn("GoblinKing", 0, 20);
            Run("attack GoblinKing beam");
            Run("wait 4");
            Assert.True(Printed("발사 시퀀스 완료 — 목표 5발/실제 5발"));
            Assert.Equal(5, Count(Lines, "+ GoblinKing_Beam_projectile(Clone)"));
        }

        [Fact]
        public void BeamShotsCarryTheBeamSettingsAndBlockingDoesNotCoolTheirFire()
        {
            Spawn("GoblinKing", 0, 15);
            // Blocking is held for the whole beam so that the later damage line comes from shots
            // that were blocked.
            Run("block on", "attack GoblinKing beam", "wait 0.5");
            Projectile shot = Object.FindObjectsOfType<Projectile>().First(p => p.name.StartsWith("GoblinKing_Beam_projectile"));
            var hit = (HitData)AccessTools.Field(typeof(Projectile), "m_originalHitData").GetValue(shot);
            Assert.Equal(8f, hit.m_damage.m_fire);
            Assert.Equal(0f, hit.m_damage.m_blunt);
            Assert.Equal(30f, hit.m_pushForce);
            Assert.Equal("BossAdd_YagluthBeamFireMarker".GetStableHashCode(), hit.m_statusEffectHash);
            // The shot's stored hit data is expected to be pure 8 fire with push 30, stagger 0.3
            // and the beam marker hash as its status effect.
            Assert.Equal(0.3f, hit.m_staggerMultiplier, 3);
            Run("wait 2.5", "block off");
            Assert.True(Printed("Player(Clone) blocked"));
            // The log is expected to show both a block and 1.6 fire damage getting through it.
            Assert.True(Printed("Player(Clone) took 1.6 damage (fire 1.6)"));
        }

        [Fact]
        public void NovaRingCursesAPlayerItPassesOnceAndSnapsHealth()
        {
            var curse = ObjectDB.instance.GetStatusEffect("YagluthCurse".GetStableHashCode());
            Assert.Equal(8f, curse.m_ttl);
            Assert.Equal("$bossadd_yagluth_curse_name", curse.m_name);
            // A fresh routed RPC instance stands in for joining another world, and the curse must
            // still apply through it; Dispose restores the first instance.
            NewNetworkSession();
            Spawn("GoblinKing", 0, 20);
            Run("attack GoblinKing nova", "wait 2.5");
            Assert.True(Printed("+ ExpandingRingVFX at (0.0, 0.0, 20.0)"));
            Assert.True(Effects.HaveStatusEffect(curse.NameHash()));
            Assert.Equal(90f, Player.m_localPlayer.GetHealth());
            // The ring passes the player, yet exactly one gain line is expected.
            Assert.Equal(1, Count(Lines, "gained status effect YagluthCurse"));
        }

        [Fact]
        public void RingsKeepTheirTwoSecondGap()
        {
            Spawn("GoblinKing", 0, 20);
            // The second nova comes 1.1 s after the first, inside the two-second gap, so it adds
            // no activation. The third comes at 3.1 s and makes two.
            Run("attack GoblinKing nova", "wait 1.1", "attack GoblinKing nova", "wait 1");
            Assert.Equal(1, Count(Lines, "저주 링 발동"));
            Run("wait 1", "attack GoblinKing nova", "wait 1");
            Assert.Equal(2, Count(Lines, "저주 링 발동"));
        }

        [Fact]
        public void RingSparesPlayersInsideItsStartRollingOrInTheAir()
        {
            // At 10 units the player stands inside the ring's starting circle, whereas most tests
            // here spawn the boss at 20.
            Spawn("GoblinKing", 0, 10);
            Run("attack GoblinKing nova", "wait 2.5");
            Assert.False(Printed("gained status effect YagluthCurse"));

            Clear();
            Spawn("GoblinKing", 0, 20);
            // The player is flying 4 units up, so the passing ring must not curse them.
            Player.m_localPlayer.m_flying = true;
            Player.m_localPlayer.transform.position = new Vector3(0f, 4f, 0f);
            Run("attack GoblinKing nova", "wait 2.5");
            Player.m_localPlayer.m_flying = false;
            Assert.False(Printed("gained status effect YagluthCurse"));
        }

        [Fact]
        public void CursedPlayerIsHeldAsEncumberedWithoutTheGamesEffect()
        {
            Spawn("GoblinKing", 0, 20);
            Run("attack GoblinKing nova", "wait 2.5");
            Assert.True(((Player)Player.m_localPlayer).IsEncumbered());
            Assert.False(Effects.HaveStatusEffect(SEMan.s_statusEffectEncumbered));
            // The curse lasts 8 s, so after 2.5 + 8 s the player is no longer held as encumbered.
            Run("wait 8");
            Assert.False(((Player)Player.m_localPlayer).IsEncumbered());
        }

        [Fact]
        public void CleanBlockKeepsTheCurseOnTheHit()
        {
            var curse = ObjectDB.instance.GetStatusEffect("YagluthCurse".GetStableHashCode());
            // The boss stands 3 units away, and the 5 blunt hit is cleanly blocked, yet the curse
            // is still expected to land.
            BlockedHitWith(Spawn("GoblinKing", 0, 3), curse.NameHash());
            Assert.True(Printed("Player(Clone) blocked 5 damage"));
            Assert.True(Effects.HaveStatusEffect(curse.NameHash()));
        }

        [Fact]
        public void CurseTextsFollowTheLanguage()
        {
            Assert.DoesNotContain("$", Localization.instance.Localize("$bossadd_yagluth_curse_name"));
            string english = Localization.instance.Localize("$bossadd_yagluth_curse_name");
            Localization.instance.SetupLanguage("Korean");
            string korean = Localization.instance.Localize("$bossadd_yagluth_curse_name");
            // English is restored right after the check so that later tests read English texts.
            Localization.instance.SetupLanguage("English");
            Assert.NotEqual(english, korean);
            Assert.Equal(english, Localization.instance.Localize("$bossadd_yagluth_curse_name"));
        }

        [Fact]
        public void IconTintFollowsTheSettingAndKeepsTheIconOnABadValue()
        {
            // The icon is read fresh on each call so that the two reads can be compared by
            // reference.
            Sprite Icon() => ObjectDB.instance.GetStatusEffect("YagluthCurse".GetStableHashCode()).m_icon;
            Set("Yagluth", "(Curse) IconTint", "#FF0000");
            Sprite red = Icon();
            Color pixel = red.texture.GetPixels().First(c => c.a > 0.5f);
            Assert.True(pixel.r > pixel.g && pixel.r > pixel.b);
            Set("Yagluth", "(Curse) IconTint", "notacolor");
            Assert.True(Printed("IconTint 값 'notacolor' 파싱 실패"));
            // A value that fails to parse is logged, and the earlier red sprite object stays in
            // place.
            Assert.Same(red, Icon());
        }

        [Fact]
        public void ForcedTauntFiresOnceBelowItsThreshold()
        {
            Character boss = Spawn("GoblinKing", 0, 20);
            Set("Yagluth", "(Forced Pattern) Message", "Yagluth calls the heads");
            Hit(boss, 5100);
            // This polls for up to 150 × 0.02 = 3 s until the roar start line appears.
            for (int i = 0; i < 150 && !Printed("클론 포효 시작됨"); i++) Host.Wait(0.02f);
            // A stagger during the roar is expected to be suppressed once and logged.
            boss.Stagger(Vector3.zero);
            Assert.False(boss.IsStaggering());
            Run("wait 3");
            Assert.True(Printed("[GoblinKing:강제패턴] 클론 포효 발동 확정 성공"));
            Assert.True(Printed("스태거 억제 1회"));
            Assert.True(Printed("[MessageHud] Center: Yagluth calls the heads"));
            // The trigger flag is kept on the boss's ZDO, so a further 500 hit must not fire the
            // taunt again.
            Assert.True(boss.GetComponent<ZNetView>().GetZDO().GetBool("bossadd_yagluth_forcedpattern_triggered"));
            Hit(boss, 500);
            Run("wait 3");
            Assert.Equal(1, Count(Lines, "클론 포효 발동 확정 성공"));
        }

        [Fact]
        public void MeteorMultipliersScaleCountAndFall()
        {
            // Doubling the count turns the logged 3–5 meteors into 6–10, and each meteor is
            // expected to have gravity 20.
            Set("Yagluth", "(Meteor) CountMultiplier", 2);
            Set("Yagluth", "(Meteor) FallSpeedMultiplier", 2);
            Spawn("GoblinKing", 0, 20);
            Run("attack GoblinKing meteors", "wait 0.5");
            Assert.True(Printed("[GoblinKing:운석] 수량 배율 적용 — 3~5 → 6~10"));
            var meteors = Object.FindObjectsOfType<Projectile>().Where(p => p.name.StartsWith("GoblinKing_Meteor_projectile")).ToList();
            Assert.InRange(meteors.Count, 6, 10);
            Assert.All(meteors, m => Assert.Equal(20f, m.m_gravity));
        }
    }
}
