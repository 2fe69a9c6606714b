/*
 * Maps the formula name FIXED to the OrdinaryFunctions method Fixed, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Fixed : OrdinaryFunctionInfoBase
    {
        internal override string Name => "FIXED";
        protected override string ImplementationMethodName => "Fixed";
    }
}
