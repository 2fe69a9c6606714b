/*
 * Maps the formula name CODE to the OrdinaryFunctions method Code, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Code : OrdinaryFunctionInfoBase
    {
        internal override string Name => "CODE";
        protected override string ImplementationMethodName => "Code";
    }
}
