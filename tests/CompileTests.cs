/*
 * Compiles single formulas against ItemsContext and runs the resulting delegate on ItemsData,
 * checking both the value and the property references the compiler collects.
 */
using System;
using System.Globalization;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Diagnostics;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class CompileTests
    {
        /// <summary>
        /// Compiles afresh on each call and joins the collected references by their ToString, so
        /// relative ones appear as "Price" and absolute ones as "Items.Qty". The default path runs
        /// at Items selection 1.
        /// </summary>
        internal static object Run(string formula, out string dependencies, string path = "Items/1/Out", ConfigData data = null)
        {
            var compiled = Build.Compiler().Compile(formula, Build.ItemsContext());
            dependencies = string.Join(",", compiled.PropertyReferences);
            return compiled.Method(data ?? Build.ItemsData(), new SelectionPath(path), NullFormulaInstumenter.Instance);
        }

        internal static object Run(string formula, ConfigData data = null) => Run(formula, out _, data: data);

        [Fact]
        public void Compile_evaluates_relative_and_absolute_references()
        {
            Assert.Equal(20.0, Run("[Price]*[Qty]", out var dependencies));
            Assert.Equal("Price,Qty", dependencies);

            // At Items/2, Price 5.5 plus Items.Qty 4 minus 1 gives 8.5; an absolute reference to
            // the same category keeps the selection.
            Assert.Equal(8.5, Run("[Price]+[Items.Qty]-1", out dependencies, "Items/2/Out"));
            Assert.Equal("Price,Items.Qty", dependencies);

            // Order is another category, so its path is selectionless, yet the value read is Order
            // 1's Discount: 0.25*100 = 25.
            Assert.Equal(25.0, Run("[Order.Discount]*100", out dependencies));
            Assert.Equal("Order.Discount", dependencies);
        }

        /// <summary>
        /// [Price]*[Price] lists Price once, and 100+2 &gt;= 102 is true. "5"+1 turns text into
        /// 6.0. IF treats 0.5 as true, so 10 &lt;= 2 is false.
        /// </summary>
        [Theory]
        [InlineData("IF([Qty]>1,\"many\",\"one\")", "Items/2/Out", "many", "Qty")]
        [InlineData("IF([Qty]>3,\"many\",\"one\")", "Items/1/Out", "one", "Qty")]
        [InlineData("[Color]=\"red\"", "Items/1/Out", true, "Color")]
        [InlineData("[Color]<>\"red\"", "Items/1/Out", false, "Color")]
        [InlineData("[Name]&\"-\"&[Color]", "Items/2/Out", "B-blue", "Name,Color")]
        [InlineData("AND([Qty]>1,[Price]<20)", "Items/1/Out", true, "Qty,Price")]
        [InlineData("OR([Qty]>5,[Price]<5)", "Items/1/Out", false, "Qty,Price")]
        [InlineData("CONCATENATE([Name],\"x\",[Qty])", "Items/1/Out", "Ax2", "Name,Qty")]
        [InlineData("[Price]*[Price]+[Qty]>=102", "Items/1/Out", true, "Price,Qty")]
        [InlineData("7/2", "Items/1/Out", 3.5, "")]
        [InlineData("\"5\"+1", "Items/1/Out", 6.0, "")]
        [InlineData("IF(0.5,[Price],0)<=[Qty]", "Items/1/Out", false, "Price,Qty")]
        public void Operators_and_logic_give_their_value_and_list_each_property_once(string formula, string path, object expected, string dependencies)
        {
            Assert.Equal(expected, Run(formula, out var actualDependencies, path));
            Assert.Equal(dependencies, actualDependencies);
        }

        [Fact]
        public void A_decimal_constant_reads_the_same_in_a_culture_with_a_decimal_comma()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, yet the constant 3.5 must still read as 3.5. The
            // culture is restored in finally so later tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(7.0, Run("3.5*2"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Division_by_zero_throws_and_an_unsupported_function_does_not_compile()
        {
            // Items 1 has Qty 2, so the divisor is 0. Run directly, the delegate throws, while
            // EngineTests shows the engine stores #DIV/0! instead.
            Assert.Throws<DivideByZeroException>(() => Run("[Price]/([Qty]-2)"));
            Assert.Throws<NotSupportedException>(() => Run("PRODUCT([Items.Price])"));
        }
    }
}
