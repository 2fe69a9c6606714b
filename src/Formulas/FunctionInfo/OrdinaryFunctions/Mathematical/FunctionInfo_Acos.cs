/*
 * Maps the formula name ACOS to the OrdinaryFunctions method Acos, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Mathematical
{
    internal class FunctionInfo_Acos : OrdinaryFunctionInfoBase
    {
        internal override string Name => "ACOS";
        protected override string ImplementationMethodName => "Acos";
    }
}
