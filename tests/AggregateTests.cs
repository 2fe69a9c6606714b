/*
 * Checks aggregate and lookup functions over every selection of the Items category, including a
 * selection that lacks the aggregated property.
 */
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Exceptions;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class AggregateTests
    {
        /// <summary>
        /// Items 1 and 2 of <see cref="Build.ItemsData"/>, and an Items 3 with no Price or Color.
        /// </summary>
        private static ConfigData Data()
        {
            var data = Build.ItemsData();
            // Items 3 has no Price, so Price aggregates see two values: COUNT 2 and AVERAGE
            // (10+5.5)/2 = 7.75.
            data["Items"][3] = Build.Selection(("Qty", 1.0), ("Name", "C"));
            return data;
        }

        /// <summary>
        /// Run's default path is Items/1/Out, so relative [Price] reads Items. SUMIF with a
        /// criteria range sums Price where Color is blue, giving 5.5.
        /// </summary>
        [Theory]
        [InlineData("SUM([Items.Price])", 15.5)]
        [InlineData("AVERAGE([Items.Price])", 7.75)]
        [InlineData("COUNT([Items.Price])", 2)]
        [InlineData("MAX([Items.Price])", 10.0)]
        [InlineData("MIN([Items.Price])", 5.5)]
        [InlineData("SUM([Price])", 15.5)]
        [InlineData("COUNTIF([Items.Color],\"red\")", 1.0)]
        [InlineData("COUNTIF([Items.Price],\">5\")", 2.0)]
        [InlineData("COUNTIF([Items.Price],\"10\")", 1.0)]
        [InlineData("SUMIF([Items.Price],\">6\")", 10.0)]
        [InlineData("SUMIF([Items.Color],\"blue\",[Items.Price])", 5.5)]
        [InlineData("INDEX([Items.Price],1,2)", 5.5)]
        [InlineData("INDEX([Items.Name],1,3)", "C")]
        public void Aggregates_run_over_the_selections_of_a_category(string formula, object expected)
        {
            Assert.Equal(expected, CompileTests.Run(formula, Data()));
        }

        [Fact]
        public void INDEX_out_of_range_throws()
        {
            // Name has three values but Price only two, so index 3 of Price is out of range.
            Assert.Throws<FunctionArgumentIndexOutOfRangeException>(() => CompileTests.Run("INDEX([Items.Price],1,3)", Data()));
        }
    }
}
