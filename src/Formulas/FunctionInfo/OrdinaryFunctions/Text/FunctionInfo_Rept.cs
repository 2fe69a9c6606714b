/*
 * Maps the formula name REPT to the OrdinaryFunctions method Rept, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Rept : OrdinaryFunctionInfoBase
    {
        internal override string Name => "REPT";
        protected override string ImplementationMethodName => "Rept";
    }
}
