/*
 * Maps the formula name LEN to the OrdinaryFunctions method Len, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Len : OrdinaryFunctionInfoBase
    {
        internal override string Name => "LEN";
        protected override string ImplementationMethodName => "Len";
    }
}
