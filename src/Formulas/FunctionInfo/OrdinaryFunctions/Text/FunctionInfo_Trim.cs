/*
 * Maps the formula name TRIM to the OrdinaryFunctions method Trim, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Trim : OrdinaryFunctionInfoBase
    {
        internal override string Name => "TRIM";
        protected override string ImplementationMethodName => "Trim";
    }
}
