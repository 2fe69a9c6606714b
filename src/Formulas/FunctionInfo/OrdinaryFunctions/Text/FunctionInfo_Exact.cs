/*
 * Maps the formula name EXACT to the OrdinaryFunctions method Exact, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Exact : OrdinaryFunctionInfoBase
    {
        internal override string Name => "EXACT";
        protected override string ImplementationMethodName => "Exact";
    }
}
