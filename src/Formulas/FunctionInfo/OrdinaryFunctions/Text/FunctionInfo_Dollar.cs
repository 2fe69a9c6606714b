/*
 * Maps the formula name DOLLAR to the OrdinaryFunctions method Dollar, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Dollar : OrdinaryFunctionInfoBase
    {
        internal override string Name => "DOLLAR";
        protected override string ImplementationMethodName => "Dollar";
    }
}
