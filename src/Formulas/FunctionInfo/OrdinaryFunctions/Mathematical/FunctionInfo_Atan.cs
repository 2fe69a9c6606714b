/*
 * Maps the formula name ATAN to the OrdinaryFunctions method Atan, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Mathematical
{
    internal class FunctionInfo_Atan : OrdinaryFunctionInfoBase
    {
        internal override string Name => "ATAN";
        protected override string ImplementationMethodName => "Atan";
    }
}
