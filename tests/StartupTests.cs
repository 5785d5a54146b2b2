using System.Linq;
using BossAddExample;
using Xunit;

namespace BossAdd.Tests
{
    public class StartupTests : WorldTest
    {
        public StartupTests(GameWorldFixture f) : base(f) { }

        [Fact]
        public void EveryPatchClassApplies()
        {
            Assert.Contains(Host.Output, l => l.Contains("[BossAdd:패치요약] 성공") && l.EndsWith("/ 실패 0개"));
            Assert.Contains(Host.Output, l => l.EndsWith("BossAdd loaded."));
            Assert.DoesNotContain(Host.Output, l => l.Contains("[BossAdd:패치실패]"));
        }
    }
}
