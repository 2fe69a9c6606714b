/*
 * Maps the formula name REPLACE to the OrdinaryFunctions method Replace, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Replace : OrdinaryFunctionInfoBase
    {
        internal override string Name => "REPLACE";
        protected override string ImplementationMethodName => "Replace";
    }
}
