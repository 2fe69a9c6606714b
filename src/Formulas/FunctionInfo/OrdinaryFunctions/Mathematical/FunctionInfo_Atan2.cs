/*
 * Maps the formula name ATAN2 to the OrdinaryFunctions method Atan2, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Mathematical
{
    internal class FunctionInfo_Atan2 : OrdinaryFunctionInfoBase
    {
        internal override string Name => "ATAN2";
        protected override string ImplementationMethodName => "Atan2";
    }
}
