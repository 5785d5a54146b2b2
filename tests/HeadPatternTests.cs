/*
 * Checks Yagluth's coloured-head pattern on a GoblinKing: a 5100-damage hit forces a taunt that
 * brings out four heads, each with its own colour index from 0 to 3, exactly one of them matching
 * the boss's correct colour. All pattern state is read through YagluthHeadState, either on the
 * boss in _boss or on a head. While heads live the boss takes no damage. A wrong kill heals the
 * boss and enervates players; the right kill ends the invulnerability and, with no earlier mistake
 * or timeout, also stuns the boss. Timeout, vanished heads, duplicate colours and boss death each
 * have their own outcome.
 */
using System.Collections.Generic;
using System.Linq;
using bossadd.Patches;
using HarmonyLib;

namespace BossAdd.Tests
{
    public class HeadPatternTests : WorldTest
    {
        public HeadPatternTests(GameWorldFixture f) : base(f) { Set("Yagluth", "(Summon) Enabled", false); }

        private Character _boss;
        /// <summary>
        /// Heads is queried again on every read, so it reflects kills made since. Correct uses
        /// Single and throws unless exactly one correct head is alive; Wrong takes the first other
        /// head.
        /// </summary>
        private List<Character> Heads => YagluthHeadState.GetLivingHeads(_boss);
        private Character Correct => Heads.Single(YagluthHeadState.IsHeadCorrect);
        private Character Wrong => Heads.First(h => !YagluthHeadState.IsHeadCorrect(h));

        /// <summary>
        /// Every case calls this first because it sets _boss; the 2.5 s wait lets the taunt put the
        /// heads out before any check.
        /// </summary>
        private void StartPattern()
        {
            _boss = Spawn("GoblinKing", 0, 20);
            Hit(_boss, 5100);
            Run("wait 2.5");
        }

        private static void Kill(Character c) => Hit(c, 1e6f);

        [Fact]
        public void ForcedTauntSpawnsFourDistinctHeadsCarryingASlowerBeam()
        {
            StartPattern();
            Assert.Equal(YagluthHeadPatternPhase.Active, YagluthHeadState.GetPhase(_boss));
            Assert.Equal(4, Heads.Count);
            // Sorting the colour indices and matching them to 0..3 proves all four heads differ.
            Assert.Equal(new[] { 0, 1, 2, 3 }, Heads.Select(YagluthHeadState.GetHeadColorIndex).OrderBy(i => i));
            Assert.Single(Heads, YagluthHeadState.IsHeadCorrect);
            Assert.Equal(YagluthHeadState.GetCorrectColor(_boss), YagluthHeadState.GetHeadColorIndex(Correct));
            Assert.All(Heads, h =>
            {
                Assert.Equal(5000f, h.GetMaxHealth());
                // The heads fire their beam at velocity 20, against 40 for the boss's own beam.
                Assert.Equal(20f, ((Humanoid)h).GetCurrentWeapon().m_shared.m_attack.m_projectileVel);
            });
            Assert.Equal(40f, ((Humanoid)_boss).GetInventory().GetAllItems().Single(i => i.m_shared.m_attack.m_attackAnimation == "beam").m_shared.m_attack.m_projectileVel);
            Assert.True(Printed("제한시간 타이머 시작 — 300s"));
        }

        [Fact]
        public void HeadsAreDressedOnceWithModelHitboxAndCountdown()
        {
            StartPattern();
            Character head = Heads[0];
            Transform model = head.transform.Cast<Transform>().Single(t => t.name == "TrophyGoblinKing(Clone)");
            Assert.Equal(2.5f, model.localScale.x, 3);
            Assert.Equal(0.2f, head.GetComponent<CapsuleCollider>().radius, 3);
            Component marker = head.GetComponent("YagluthHeadTimerMarker");
            var text = (TextMesh)AccessTools.Field(marker.GetType(), "Text").GetValue(marker);
            // After the 2.5 s wait, the countdown from 300 s must read 05:00 or 04:50–04:59.
            Assert.Matches(@"^0(4:5\d|5:00)$", text.text);
            Run("wait 0.5");
            // Half a second later the model is still the only one, so the dressing is not applied
            // again.
            Assert.Single(head.transform.Cast<Transform>(), t => t.name == "TrophyGoblinKing(Clone)");
        }

        [Fact]
        public void BossTakesNoDamageWhileHeadsAreOut()
        {
            StartPattern();
            float health = _boss.GetHealth();
            Hit(_boss, 500);
            Assert.Equal(health, _boss.GetHealth());
            Assert.True(Printed("본체 무적 — 피격 취소됨"));
        }

        [Fact]
        public void WrongHeadEnervatesPlayersAndHealsTheBoss()
        {
            Set("Yagluth", "(Head Pattern) WrongMessage", "Wrong head!");
            StartPattern();
            float health = _boss.GetHealth();
            Kill(Wrong);
            Run("wait 0.2");
            Assert.True(Printed("오답 처치 — 색 인덱스="));
            // A wrong kill heals exactly 500, leaves three heads and sets the wrong flag.
            Assert.Equal(health + 500f, _boss.GetHealth());
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("YagluthHeadWrongEnervate".GetStableHashCode()));
            Assert.True(Printed("[MessageHud] Center: Wrong head!"));
            Assert.Equal(3, Heads.Count);
            Assert.True(YagluthHeadState.GetWrongOccurred(_boss));
        }

        [Fact]
        public void EnervateEffectPlaysUntilItsSyncedEnd()
        {
            // Wrong heads are killed at 0 s and 3.5 s. Only one effect is created; it is still
            // present 4.9 s after the second kill and gone 0.2 s later.
            NewNetworkSession();
            StartPattern();
            Kill(Wrong);
            Run("wait 3.5");
            Kill(Wrong);
            Run("wait 4.9");
            Assert.Single(Lines, l => l.Contains("탈력 이펙트 생성(지속형)"));
            Assert.False(Printed("- fx_summon_skeleton(Clone)"));
            Run("wait 0.2");
            Assert.True(Printed("- fx_summon_skeleton(Clone)"));
        }

        [Fact]
        public void RightHeadStunsTheBossAndEndsItsInvulnerability()
        {
            StartPattern();
            Kill(Correct);
            Run("wait 0.2");
            Assert.Equal(YagluthHeadPatternPhase.Resolved, YagluthHeadState.GetPhase(_boss));
            Assert.True(Printed("[MessageHud] Center: 야글루스가 10초 간 무력화 되었습니다"));
            // While the boss is stunned StartAttack fails, but damage goes through in full (100
            // dealt, 100 lost); after 10 s attacks succeed again.
            Assert.False(((Humanoid)_boss).StartAttack(Player.m_localPlayer, false));
            Assert.True(Printed("+ fx_chainlightning_hit(Clone)"));
            float health = _boss.GetHealth();
            Hit(_boss, 100);
            Assert.Equal(health - 100f, _boss.GetHealth());
            Run("wait 10");
            Assert.True(((Humanoid)_boss).StartAttack(Player.m_localPlayer, false));
        }

        [Fact]
        public void RightHeadAfterAMistakeOnlyEndsTheInvulnerability()
        {
            // Both kills happen before any wait, so the earlier mistake alone turns the right kill
            // into an unlock without a stun.
            StartPattern();
            Kill(Wrong);
            Kill(Correct);
            Run("wait 0.2");
            Assert.True(Printed("[MessageHud] Center: 야글루스의 무적이 해제되었습니다"));
            Assert.False(Printed("무력화 시작"));
        }

        [Fact]
        public void HeadsCloseInAndFireBursts()
        {
            StartPattern();
            var before = Heads.ToDictionary(h => h, h => Vector3.Distance(h.transform.position, Player.m_localPlayer.transform.position));
            Run("wait 3");
            // Each head must end up closer than where it started, or inside 4.5 m if it began
            // nearer than that.
            Assert.All(Heads, h => Assert.True(Vector3.Distance(h.transform.position, Player.m_localPlayer.transform.position) < Mathf.Max(before[h], 4.5f)));
            Assert.True(Lines.Count(l => l.Contains("+ GoblinKing_Beam_projectile(Clone)")) >= 10);
        }

        [Fact]
        public void TimeoutHealsTheBossAndLaterRightAnswerGivesNoStun()
        {
            Set("Yagluth", "(Head Pattern) TimeLimit", 5);
            StartPattern();
            float health = _boss.GetHealth();
            // With a 5 s limit the timer runs out and heals the boss by 500; a right kill after
            // that only lifts the invulnerability, as after a mistake.
            Run("wait 5");
            Assert.True(Printed("제한시간 초과 — 보스 체력 회복=500(5%)"));
            Assert.True(Printed("[MessageHud] Center: 제한시간 초과! 야글루스가 힘을 되찾았습니다"));
            Assert.Equal(health + 500f, _boss.GetHealth());
            Kill(Correct);
            Run("wait 0.2");
            Assert.True(Printed("[MessageHud] Center: 야글루스의 무적이 해제되었습니다"));
        }

        [Fact]
        public void NoHeadsLeftForFiveSecondsResolvesThePhase()
        {
            StartPattern();
            // With every head destroyed, the phase is still Active at 4 s and Resolved by 5.5 s.
            foreach (Character h in Heads) ZNetScene.instance.Destroy(h.gameObject);
            Run("wait 4");
            Assert.Equal(YagluthHeadPatternPhase.Active, YagluthHeadState.GetPhase(_boss));
            Run("wait 1.5");
            Assert.Equal(YagluthHeadPatternPhase.Resolved, YagluthHeadState.GetPhase(_boss));
            Assert.True(Printed("소프트락 자가치유"));
        }

        [Fact]
        public void RepeatedColourClearsTheHeads()
        {
            StartPattern();
            // Copying head 1's colour index into head 0's ZDO creates a duplicate; within 0.1 s
            // all four heads are cleared and the phase drops to Inactive, not Resolved.
            Heads[0].GetComponent<ZNetView>().GetZDO().Set("bossadd_yagluth_head_color", YagluthHeadState.GetHeadColorIndex(Heads[1]));
            Run("wait 0.1");
            Assert.True(Printed("잔해 감지 — 소속 머리 4개(4개 초과=False, 색 인덱스 중복=True)"));
            Assert.Empty(Heads);
            Assert.Equal(YagluthHeadPatternPhase.Inactive, YagluthHeadState.GetPhase(_boss));
        }

        [Fact]
        public void HeadsAndBossGlowInTheirHintColours()
        {
            StartPattern();
            Color[] colors = YagluthHeadColors.Get();
            // Red and green are hex bytes over 255, then halved; alpha stays 1.
            Assert.Equal(new Color(0x30 / 255f * 0.5f, 0x60 / 255f * 0.5f, 0.5f, 1f), colors[0]);
            var block = new MaterialPropertyBlock();
            foreach (Character h in Heads)
            {
                h.GetComponentsInChildren<Renderer>()[0].GetPropertyBlock(block);
                // Each head's first renderer glows in its own colour, and the boss glows in the
                // correct colour.
                Assert.Equal(colors[YagluthHeadState.GetHeadColorIndex(h)], block.GetColor("_EmissionColor"));
            }
            _boss.GetComponentsInChildren<Renderer>()[0].GetPropertyBlock(block);
            Assert.Equal(colors[YagluthHeadState.GetCorrectColor(_boss)], block.GetColor("_EmissionColor"));
        }

        [Fact]
        public void BossDeathRemovesItsHeads()
        {
            StartPattern();
            // The right head dies first so the boss can be hurt; the boss's death then clears the
            // remaining heads, and no Deathsquito is left alive.
            Kill(Correct);
            Run("wait 0.1");
            Kill(_boss);
            Run("wait 0.1");
            Assert.True(Printed("보스 사망 — 남은 머리 정리 완료"));
            Assert.Empty(Living("Deathsquito"));
        }
    }
}
