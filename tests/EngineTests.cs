using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class EngineTests
    {
        [Fact]
        public void RecalculateAll_runs_the_chain_until_it_is_stable()
        {
            var engine = Build.Engine();
            Assert.True(engine.Initialize(Build.OrderContext()));
            var data = Build.OrderData();

            var delta = engine.RecalculateAll(data);

            Assert.Equal(20.0, data["Items"][1]["LineTotal"]);
            Assert.Equal(22.0, data["Items"][2]["LineTotal"]);
            Assert.Equal(31.5, data["Order"][1]["Total"]);
            Assert.Equal(31.5, delta["Order"][1]["Total"]);
            Assert.False(delta["Items"][1].ContainsKey("Price"));
        }
    }
}
