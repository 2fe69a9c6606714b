/*
 * Checks the sample-input generator. From a parsed formula alone it builds a context of property
 * types, data rows and a selection path on which the formula can be compiled and run. Values come
 * from a seeded random source, so equal seeds give equal data. The separate Generate methods
 * reproduce GenerateInputs when they are called in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Renlerio.CalcEngine.Diagnostics;
using Renlerio.CalcEngine.Extensions;
using Renlerio.CalcEngine.Formulas;
using Renlerio.CalcEngine.Formulas.Parsing;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class SampleInputTests
    {
        private const string Formula = "SUM([Items.Price])+[Qty]*[ProductId]";

        [Fact]
        public void GenerateInputs_gives_a_context_data_and_path_on_which_the_formula_runs()
        {
            using var provider = new ServiceCollection().AddLogging()
                .AddCalcEngine(new ConfigurationBuilder().Build()).BuildServiceProvider();
            var tree = provider.GetRequiredService<IFormulaParser>().Parse(Formula);

            var inputs = provider.GetRequiredService<ISampleInputGenerator>().GenerateInputs(tree);

            // The aggregated Price fills two rows, while the row-level references sit only on row
            // 1, which is where the path points. ProductId is typed as text.
            Assert.Equal(new[] { "Price:Double", "Qty:Double", "ProductId:String" }, inputs.Context.Properties.Select(p => $"{p.Key}:{p.Value.Type.Name}"));
            var items = inputs.Data["Items"];
            Assert.Equal(new[] { 1, 2 }, items.Keys);
            Assert.Equal(new[] { "Price", "Qty", "ProductId" }, items[1].Keys);
            Assert.Equal(new[] { "Price" }, items[2].Keys);
            Assert.Equal("Items/1/Price", inputs.SelectionPath.ToString());
            var formula = provider.GetRequiredService<IFormulaCompiler>().Compile(Formula, inputs.Context);
            // ProductId is generated as numeric text. The engine and this expectation both turn it
            // into a number before multiplying.
            var expected = (double)items[1]["Price"] + (double)items[2]["Price"] + (double)items[1]["Qty"] * double.Parse((string)items[1]["ProductId"]);
            Assert.Equal(expected, (double)formula.Method(inputs.Data, inputs.SelectionPath, NullFormulaInstumenter.Instance), 9);
        }

        [Fact]
        public void A_seeded_generator_repeats_its_values_within_their_ranges()
        {
            var tree = Build.Parser().Parse(Formula);
            Assert.Equal(new SampleInputGenerator(7).GenerateInputs(tree).Data.ToDebugString(), new SampleInputGenerator(7).GenerateInputs(tree).Data.ToDebugString());

            var generator = new SampleInputGenerator(7);
            for (var i = 0; i < 200; i++)
            {
                // Over 200 draws, doubles stay between 1 and 10 with at most two decimals, and
                // ints stay between 1 and 9.
                var number = (double)generator.GenerateValue(typeof(double));
                Assert.InRange(number, 1, 10);
                Assert.Equal(Math.Round(number, 2), number);
                Assert.InRange((int)generator.GenerateValue(typeof(int)), 1, 9);
            }
        }

        [Fact]
        public void The_parts_of_GenerateInputs_agree_with_it()
        {
            var tree = Build.Parser().Parse(Formula);
            var inputs = new SampleInputGenerator(3).GenerateInputs(tree);
            var generator = new SampleInputGenerator(3);

            // Called in this order on a fresh generator with the same seed, context, then data,
            // then path must match the values from GenerateInputs.
            var context = generator.GenerateConfigContext(tree);
            var data = generator.GenerateConfigData(tree, context);

            Assert.Equal(inputs.Context.Properties.Select(p => (p.Key, p.Value.Type)), context.Properties.Select(p => (p.Key, p.Value.Type)));
            Assert.Equal(inputs.Data.ToDebugString(), data.ToDebugString());
            Assert.Equal(inputs.SelectionPath.ToString(), generator.GenerateSelectionPath(tree, data).ToString());
            // Without data the path uses RelativeCategory. A formula with no references falls back
            // to SampleCategory/1/SampleProperty.
            Assert.Equal("RelativeCategory/1/Price", generator.GenerateSelectionPath(tree).ToString());
            Assert.Equal("SampleCategory/1/SampleProperty", generator.GenerateInputs(Build.Parser().Parse("1+2")).SelectionPath.ToString());
        }
    }
}
