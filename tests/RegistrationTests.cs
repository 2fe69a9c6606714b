/*
 * Checks the dependency-injection registration. Given logging and a configuration, AddCalcEngine
 * provides the parser, compiler, sample-input generator and engine, and takes the engine's pass
 * limit from the calculationEngine section.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Extensions;
using Renlerio.CalcEngine.Formulas;
using Renlerio.CalcEngine.Formulas.Parsing;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Builds a container from in-memory settings; each test disposes it with using.
        /// </summary>
        private static ServiceProvider Provider(Dictionary<string, string> settings) =>
            new ServiceCollection()
                .AddLogging()
                .AddCalcEngine(new ConfigurationBuilder().AddInMemoryCollection(settings).Build())
                .BuildServiceProvider();

        [Fact]
        public void AddCalcEngine_resolves_the_services_and_a_new_engine_each_time()
        {
            using var provider = Provider(new Dictionary<string, string>());

            Assert.NotNull(provider.GetRequiredService<IFormulaParser>());
            Assert.NotNull(provider.GetRequiredService<IFormulaCompiler>());
            Assert.NotNull(provider.GetRequiredService<ISampleInputGenerator>());
            var engine = provider.GetRequiredService<ICalculationEngine>();
            // Each resolve gives a different engine instance.
            Assert.NotSame(engine, provider.GetRequiredService<ICalculationEngine>());

            engine.Initialize(Build.OrderContext());
            var data = Build.OrderData();
            engine.RecalculateAll(data);
            Assert.Equal(31.5, data["Order"][1]["Total"]);
        }

        [Theory]
        [InlineData("1", false)]
        [InlineData("5", true)]
        public void MaxRecalculations_from_the_configuration_bounds_the_passes(string maxRecalculations, bool settles)
        {
            using var provider = Provider(new Dictionary<string, string> { ["calculationEngine:MaxRecalculations"] = maxRecalculations });
            var engine = provider.GetRequiredService<ICalculationEngine>();
            // A reads B and B reads C, so B = 1+1 = 2 after one pass. A is written only when
            // another pass is allowed, so a limit of 1 leaves A unset while a limit of 5 lets the
            // data settle.
            var context = Build.Context("A B C");
            context.Formulas.Add("A", Build.Formula("[B]+1", "[X.A]"));
            context.Formulas.Add("B", Build.Formula("[C]+1", "[X.B]"));
            engine.Initialize(context);
            var data = new ConfigData { ["X"] = new CategoryData { [1] = Build.Selection(("C", 1.0)) } };

            engine.RecalculateAll(data);

            Assert.Equal(2.0, data["X"][1]["B"]);
            Assert.Equal(settles, data["X"][1].ContainsKey("A"));
        }
    }
}
