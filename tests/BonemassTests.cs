/*
 * Runs the mod's Bonemass changes in a live test world and checks the results through world state
 * and printed log lines. Split spawns Bonemass 20 m out and deals 2600 of its 5000 health, which
 * leaves 2400 (48%). It then waits 0.6 s so the five coloured minis exist, and Mini finds each one
 * by prefab name. Each mini is tied to its boss by a ZDOID in its ZDO, and the death, heal, leash
 * and orphan rules below all work through that tie. The constructor turns the periodic summon off
 * so that only the split adds creatures, and tests that need it turn it back on.
 */
using System.Collections.Generic;
using System.Linq;
using bossadd.Patches;
using HarmonyLib;

namespace BossAdd.Tests
{
    public class BonemassTests : WorldTest
    {
        public BonemassTests(GameWorldFixture f) : base(f) { Set("Bonemass", "(Summon) Enabled", false); }

        private static readonly string[] Colors = { "Red", "Orange", "Yellow", "Green", "Blue" };
        /// <summary>
        /// FirstOrDefault gives null when no living mini of that colour is left, and the orphan
        /// check at the end counts on that.
        /// </summary>
        private static Character Mini(string color) => Living("MiniBonemass_" + color).FirstOrDefault();

        private Character Split()
        {
            Character boss = Spawn("Bonemass", 0, 20);
            Hit(boss, 2600);
            // The 0.6 s wait gives the split time to spawn the minis before callers look them up.
            Host.Wait(0.6f);
            return boss;
        }

        [Fact]
        public void MiniPrefabsAreBuiltFromBonemassAndTheirWeaponsRegistered()
        {
            // These values come from the registered prefab, not from a spawned mini, so every mini
            // starts from them: no boss flag, 1500 health and 0.3 scale. Every default item must
            // be a copy with the _MiniBonemass suffix that is also registered in ObjectDB.
            Character red = ZNetScene.instance.GetPrefab("MiniBonemass_Red").GetComponent<Character>();
            Assert.False(red.m_boss);
            Assert.Equal(1500f, red.m_health);
            Assert.Equal(0.3f, red.transform.localScale.x, 3);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("bonemass_attack_punch_MiniBonemass"));
            Assert.All(((Humanoid)red).m_defaultItems, w => Assert.EndsWith("_MiniBonemass", w.name));
        }

        [Fact]
        public void SplitSpawnsFiveBoundTintedMinisOnceAtTheThreshold()
        {
            Character boss = Split();
            Assert.True(Printed("5색 MiniBonemass 소환 발동!"));
            foreach (string c in Colors)
            {
                Character mini = Mini(c);
                // The parent link is Bonemass's ZDOID, stored under bossadd_bm_parent_zdoid in
                // each mini's ZDO.
                Assert.Equal(boss.GetZDOID(), mini.GetComponent<ZNetView>().GetZDO().GetZDOID("bossadd_bm_parent_zdoid"));
                // The distance is taken with the mini's height set to 0, so each mini stands on a
                // 5 m ring around the boss, checked to one decimal place.
                Assert.Equal(5f, Vector3.Distance(new Vector3(mini.transform.position.x, 0, mini.transform.position.z), boss.transform.position), 1);
                Assert.Equal(Player.m_localPlayer, mini.GetComponent<MonsterAI>().GetTargetCreature());
                Assert.Equal(1.6f, mini.GetComponentInChildren<Animator>().speed, 3);
            }
            // EnemyHud keeps its bars in the private m_huds dictionary, read here by reflection,
            // so an entry for the red mini means it got a health bar.
            Assert.True(((IDictionary<Character, EnemyHud.HudData>)AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance)).ContainsKey(Mini("Red")));
            // A further hit past the threshold must not split again, so exactly one red mini is
            // still alive afterwards.
            Hit(boss, 100);
            Host.Wait(0.6f);
            Assert.Single(Living("MiniBonemass_Red"));
        }

        [Fact]
        public void RealDeathRemovesEveryMiniTwoFramesLater()
        {
            // With the kill condition off, the 5000 damage below kills Bonemass outright.
            Set("Bonemass", "(Kill Condition) Enabled", false);
            Character boss = Spawn("Bonemass", 0, 20);
            // This Green mini is instantiated directly, with no parent link, 10 m from the boss,
            // and it still has to be removed when Bonemass dies.
            GameObject free = Object.Instantiate(ZNetScene.instance.GetPrefab("MiniBonemass_Green"), new Vector3(10f, 0f, 0f), Quaternion.identity);
            free.SetActive(true);
            Hit(boss, 5000);
            Assert.True(Printed("원본 본매스 사망 → 처치 트래커 초기화"));
            // Unity's overloaded == makes a destroyed object equal null. The free mini survives
            // the first 0.02 s and is gone by 0.06 s.
            Host.Wait(0.02f);
            Assert.True(free != null);
            Host.Wait(0.04f);
            Assert.True(free == null);
        }

        [Fact]
        public void MiniRecreatedFromItsZdoIsBoundToIt()
        {
            Split();
            ZDO zdo = Mini("Red").GetComponent<ZNetView>().GetZDO();
            GameObject copy = ZNetScene.instance.CreateObject(zdo);
            Assert.True(copy.activeSelf);
            // Assert.Same checks reference identity: the rebuilt mini holds the very ZDO it was
            // built from, not a copy.
            Assert.Same(zdo, copy.GetComponent<ZNetView>().GetZDO());
        }

        [Fact]
        public void MiniDamageAndReachFollowTheirMultipliers()
        {
            Set("Bonemass", "(Mini Stat) DamageMult", 0.5);
            Set("Bonemass", "(Kill Condition) MiniLeashDistance", 200);
            Split();
            // Only the red mini is left, so every hit on the player below comes from it.
            foreach (string c in Colors.Skip(1)) ZNetScene.instance.Destroy(Mini(c).gameObject);
            Character red = Mini("Red");
            // The player stands at the origin, so the red mini is 1.5 m away, which is within
            // reach.
            red.transform.position = new Vector3(0f, 0f, 1.5f);
            Run("attack MiniBonemass_Red attack_punch", "wait 0.6");
            Assert.True(Printed("Player(Clone) took 30 damage (blunt 30)"));
            red.transform.position = new Vector3(0f, 0f, 2.5f);
            Run("wait 1.5", "attack MiniBonemass_Red attack_punch", "wait 0.6");
            // At 2.5 m the punch must land nothing, so the only "took" line in the whole log is
            // the first hit's.
            Assert.Single(Lines, l => l.Contains("Player(Clone) took"));
        }

        [Fact]
        public void ThrowIsRetunedStartsAheadAndFliesAnExactArc()
        {
            Character boss = Spawn("Bonemass", 0, 20);
            // The projectile is placed at z 17.5 and handed Vector3.forward. Setup moves it 7 m
            // toward the player, to z 10.5, and sends it along -z, so the direction passed in is
            // replaced by an aim at the player.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("bonemass_throw_projectile"), new Vector3(0f, 2.5f, 17.5f), Quaternion.identity);
            var p = go.GetComponent<Projectile>();
            var hit = new HitData();
            p.Setup(boss, Vector3.forward, -1f, hit, null, null);
            Assert.Equal(new Vector3(0f, 2.5f, 10.5f), p.transform.position);
            Assert.Equal(20f, hit.m_damage.m_blunt);
            Assert.Equal(15f, hit.m_damage.m_poison);
            // m_rayRadius is private, so it is read by reflection.
            Assert.Equal(1f, (float)AccessTools.Field(typeof(Projectile), "m_rayRadius").GetValue(p));
            // From (0, 2.5, 10.5) to the aim point 2.5 above the player's centre (0, 0.9, 0) at 45 m/s across.
            float t = 10.5f / 45f;
            Assert.Equal(-45f, p.GetVelocity().z, 2);
            // The vertical speed is the one that makes the parabola reach the aim height at time
            // t. The aim is 3.4 m high and the start is 2.5 m, and t = 10.5 / 45 ≈ 0.233 s. So vy
            // = (0.9 + 0.5·g·0.0544) / 0.233 ≈ 3.86 + 0.117·g, where g is the projectile's own
            // m_gravity.
            Assert.Equal((3.4f - 2.5f + 0.5f * p.m_gravity * t * t) / t, p.GetVelocity().y, 2);
            ZNetScene.instance.Destroy(go);

            // With no aim offset, the real throw flies at the player's centre and hits. Only the
            // 20 blunt shows as damage taken, while the Poison effect is applied alongside the
            // ooze.
            Set("Bonemass", "(Throw Projectile) AimHeightOffset", 0);
            Run("attack Bonemass attack_throw", "wait 0.8");
            Assert.True(Printed("Player(Clone) took 20 damage (blunt 20)"));
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("MiniBonemassOoze".GetStableHashCode()));
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("Poison".GetStableHashCode()));
        }

        [Fact]
        public void ThrowHittingBonemassRightAfterLaunchDoesNothing()
        {
            Character boss = Spawn("Bonemass", 0, 20);
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("bonemass_throw_projectile"), new Vector3(0f, 2f, 17f), Quaternion.identity);
            var p = go.GetComponent<Projectile>();
            p.Setup(boss, Vector3.zero, -1f, new HitData(), null, null);
            // A zero direction and an OnHit on Bonemass's own collider, invoked by reflection
            // right after Setup, reproduce the throw touching its thrower at launch.
            AccessTools.Method(typeof(Projectile), "OnHit").Invoke(p, new object[] { boss.GetComponent<Collider>(), boss.GetCenterPoint(), false, Vector3.up });
            Assert.True(Printed("자기 콜라이더 히트(발사 직후 유예 구간) — OnHit 스킵"));
            Assert.True(go != null);
            // The grace window skips OnHit, so the projectile survives and Bonemass keeps its 5000
            // health.
            Assert.Equal(5000f, boss.GetHealth());
        }

        [Fact]
        public void ImpactFarFromTheBossMaySummonABlob()
        {
            Set("Bonemass", "(Throw Summon) Enabled", true);
            // A chance of 100 makes every impact summon, so one throw gives exactly one Blob.
            Set("Bonemass", "(Throw Summon) Chance", 100);
            Spawn("Bonemass", 0, 20);
            Run("attack Bonemass attack_throw", "wait 3");
            Assert.True(Printed("[Bonemass:추가소환] 'Blob' 1마리 착탄 지점에 소환"));
            Assert.Single(Living("Blob"));
        }

        [Fact]
        public void OozeIsATintedTaredCopyThatACleanBlockKeeps()
        {
            var ooze = ObjectDB.instance.GetStatusEffect("MiniBonemassOoze".GetStableHashCode());
            Assert.Equal("오물투성이", ooze.m_name);
            Assert.Equal(5f, ooze.m_ttl);
            // The log line confirms that a status effect cancelled by the clean block was
            // restored, together with the renamed tared vfx. The player then still has the ooze.
            BlockedHitWith(Spawn("Bonemass", 0, 3), ooze.NameHash());
            Assert.True(Printed("[Bonemass:끈적임] 클린 블록으로 무효화된 상태이상 복원"));
            Assert.True(Printed("+ vfx_tared_MiniBonemassOoze(Clone)"));
            Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect(ooze.NameHash()));
        }

        [Fact]
        public void BonemassCannotDieWhileItsMinisLiveAndDiesAfterThem()
        {
            // The periodic summon is on here, with a 1 s delay, to show that its skeletons are
            // kept while Bonemass is held alive and are removed only at its real death.
            Set("Bonemass", "(Summon) Enabled", true);
            Set("Bonemass", "(Summon) SpawnDelay", 1);
            Character boss = Split();
            Host.Wait(1f);
            // 5000 damage would kill Bonemass, but with five minis alive the death is refused and
            // health is pinned at 1.
            Hit(boss, 5000);
            Assert.False(boss.IsDead());
            Assert.Equal(1f, boss.GetHealth());
            Assert.True(Printed("미니 5마리 생존 — 본매스 사망 차단(체력 1)"));
            Host.Wait(3f);
            Assert.NotEmpty(Living("Skeleton"));
            Assert.False(Printed("사망 → 소환 데이터 초기화"));
            // Colors lists the minis in kill order, Red first, so this loop breaks no order rule
            // and gives no heal.
            foreach (string c in Colors) Hit(Mini(c), 5000);
            Assert.True(Printed("미니 전부 처치 — 본매스 처치 가능"));
            // Health is still 1, so 10 damage now kills Bonemass, and its skeletons are gone 3 s
            // later.
            Hit(boss, 10);
            Assert.True(boss.IsDead());
            Host.Wait(3f);
            Assert.Empty(Living("Skeleton"));
        }

        [Fact]
        public void OnlyMinisThatLiveOrAreStillToComeHoldTheDeath()
        {
            Character boss = Spawn("Bonemass", 0, 20);
            Hit(boss, 2600);
            // Red is hit at once, without Split's 0.6 s wait. After that the log counts 4 minis
            // holding the death: those still alive or yet to spawn.
            Hit(Mini("Red"), 5000);
            Hit(boss, 5000);
            Assert.False(boss.IsDead());
            Assert.True(Printed("미니 4마리 생존 — 본매스 사망 차단(체력 1)"));
            Host.Wait(0.6f);
            // Destroying the other four, rather than killing them, also releases the death, so 10
            // damage then kills Bonemass.
            foreach (string c in Colors.Skip(1)) ZNetScene.instance.Destroy(Mini(c).gameObject);
            Host.Wait(0.05f);
            Hit(boss, 10);
            Assert.True(boss.IsDead());
        }

        [Fact]
        public void KillingOutOfOrderHealsBonemass()
        {
            Character boss = Split();
            float before = boss.GetHealth();
            // Orange dies while Red still lives, which breaks the order, so Bonemass heals 250.
            Hit(Mini("Orange"), 5000);
            Assert.Equal(before + 250f, boss.GetHealth());
            Assert.True(Printed("순서 위반 — 주황 처치, 빨강 생존"));
            // Red and then Yellow is the right order, since Orange is already gone, so there is no
            // further heal.
            Hit(Mini("Red"), 5000);
            Hit(Mini("Yellow"), 5000);
            Assert.Equal(before + 250f, boss.GetHealth());
        }

        [Fact]
        public void MinisTakeDamageOnlyFromPlayers()
        {
            Character boss = Split();
            var hit = new HitData();
            hit.m_damage.m_blunt = 100f;
            // A hit whose attacker is Bonemass leaves the mini at its full 1500, while the
            // player's 100 takes it to 1400.
            hit.SetAttacker(boss);
            Mini("Red").Damage(hit);
            Assert.Equal(1500f, Mini("Red").GetHealth());
            Hit(Mini("Red"), 100);
            Assert.Equal(1400f, Mini("Red").GetHealth());
        }

        [Fact]
        public void StrayMinisComeBackAndOrphansGo()
        {
            Character boss = Split();
            // The boss is at z 20 and the mini is moved to z 90, which puts them 70 m apart. That
            // is over the 50 m limit, so within 0.05 s the mini is put back beside Bonemass.
            Mini("Red").transform.position = new Vector3(0f, 0f, 90f);
            Host.Wait(0.05f);
            Assert.True(Vector3.Distance(Mini("Red").transform.position, boss.transform.position) <= 50f);
            Assert.True(Printed("부모와 70.0m 이탈(한계 50m) → 본매스 옆으로 복귀"));

            // Once the parent is destroyed, every mini is an orphan and is gone within 0.1 s.
            ZNetScene.instance.Destroy(boss.gameObject);
            Host.Wait(0.1f);
            Assert.Equal(0, Colors.Count(c => Mini(c) != null));
        }

        [Fact]
        public void AMiniThatCouldNotSpawnIsCountedOut()
        {
            // ZNetScene's private name-hash table is edited by reflection so the Blue prefab
            // cannot be found during the split.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            int blue = "MiniBonemass_Blue".GetStableHashCode();
            GameObject prefab = named[blue];
            named.Remove(blue);
            try
            {
                Character boss = Split();
                Assert.True(Printed("'MiniBonemass_Blue' 프리팹 없음"));
                foreach (string c in Colors.Take(4)) Hit(Mini(c), 5000);
                // Blue never spawned, so killing the other four is enough for 5000 damage to kill
                // Bonemass.
                Hit(boss, 5000);
                Assert.True(boss.IsDead());
            }
            finally
            {
                // The prefab is put back even if an assertion fails, because the table belongs to
                // ZNetScene.instance and not to this test.
                named[blue] = prefab;
            }
        }
    }
}
