/*
 * Checks that the per-boss stat multipliers in the mod's settings reach spawned bosses. Health is
 * scaled from the prefab value, every movement and turn speed is doubled, and attack intervals are
 * halved on the boss's own item copies while the ObjectDB prefabs keep theirs.
 */
using System.Linq;
using BossAddExample;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    public class BossStatTests : WorldTest
    {
        public BossStatTests(GameWorldFixture f) : base(f) { }

        [Fact]
        public void HealthMultiplierScalesThePrefabHealthAndHoldsAfterSetLevel()
        {
            Set("Bonemass", "(Boss Stat) HealthMultiplier", 2);
            Character boss = Spawn("Bonemass", 0, 10);
            // Bonemass's 5000 prefab health, doubled, gives 10000, and the boss spawns at full
            // health.
            Assert.Equal(10000f, boss.GetMaxHealth());
            Assert.Equal(10000f, boss.GetHealth());
            Hit(boss, 5000);
            // The second level adds the scaled prefab health once more, and half health stays half.
            boss.SetLevel(2);
            Assert.Equal(20000f, boss.GetMaxHealth());
            Assert.Equal(10000f, boss.GetHealth());
        }

        [Fact]
        public void MoveSpeedMultiplierScalesEverySpeedField()
        {
            Set("Eikthyr", "(Boss Stat) MoveSpeedMultiplier", 2);
            // The prefab's fields are the base. The spawned boss holding exactly twice each one
            // shows the scaling lands on the copy and leaves the prefab as it was.
            Character prefab = ZNetScene.instance.GetPrefab("Eikthyr").GetComponent<Character>();
            Character boss = Spawn("Eikthyr", 0, 10);
            Assert.Equal(prefab.m_runSpeed * 2f, boss.m_runSpeed);
            Assert.Equal(prefab.m_walkSpeed * 2f, boss.m_walkSpeed);
            Assert.Equal(prefab.m_flyTurnSpeed * 2f, boss.m_flyTurnSpeed);
            Assert.Equal(prefab.m_turnSpeed * 2f, boss.m_turnSpeed);
        }

        [Fact]
        public void AttackSpeedMultiplierShortensIntervalsOnCopiesAndSpeedsUpAttacks()
        {
            Set("Yagluth", "(Boss Stat) AttackSpeedMultiplier", 2);
            // The Yagluth settings section applies to the GoblinKing prefab spawned here.
            Humanoid boss = (Humanoid)Spawn("GoblinKing", 10, 0);
            Host.Wait(0.1f);
            Assert.Equal(1f, boss.GetComponent<MonsterAI>().m_minAttackInterval);
            var nova = boss.GetInventory().GetAllItems().Single(i => i.m_shared.m_attack.m_attackAnimation == "nova");
            // The nova in the boss's inventory has its AI interval halved to 4, while the
            // GoblinKing_Nova prefab in ObjectDB keeps 8.
            Assert.Equal(4f, nova.m_shared.m_aiAttackInterval);
            Assert.Equal(8f, ObjectDB.instance.GetItemPrefab("GoblinKing_Nova").GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackInterval);

            Run("attack GoblinKing nova", "wait 0.1");
            // The animator runs at 2 during the attack and is back at 1 once the attack has ended
            // within 1.5 s.
            Assert.Equal(2f, boss.GetComponentInChildren<Animator>().speed);
            Run("wait 1.5");
            Assert.False(boss.InAttack());
            Assert.Equal(1f, boss.GetComponentInChildren<Animator>().speed);
        }
    }
}
