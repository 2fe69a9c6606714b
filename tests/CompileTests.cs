using Renlerio.CalcEngine.Diagnostics;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class CompileTests
    {
        private static object Run(string formula, out string dependencies, string path = "Items/1/Out")
        {
            var compiled = Build.Compiler().Compile(formula, Build.ItemsContext());
            dependencies = string.Join(",", compiled.PropertyReferences);
            return compiled.Method(Build.ItemsData(), new SelectionPath(path), NullFormulaInstumenter.Instance);
        }

        [Fact]
        public void Compile_evaluates_relative_and_absolute_references()
        {
            Assert.Equal(20.0, Run("[Price]*[Qty]", out var dependencies));
            Assert.Equal("Price,Qty", dependencies);

            Assert.Equal(8.5, Run("[Price]+[Items.Qty]-1", out dependencies, "Items/2/Out"));
            Assert.Equal("Price,Items.Qty", dependencies);

            Assert.Equal(25.0, Run("[Order.Discount]*100", out dependencies));
            Assert.Equal("Order.Discount", dependencies);
        }
    }
}
