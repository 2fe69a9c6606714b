/*
 * Maps the formula name N to the OrdinaryFunctions method N, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Other
{
    internal class FunctionInfo_N : OrdinaryFunctionInfoBase
    {
        internal override string Name => "N";
        protected override string ImplementationMethodName => "N";
    }
}
