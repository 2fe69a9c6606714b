/*
 * Maps the formula name LOWER to the OrdinaryFunctions method Lower, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Lower : OrdinaryFunctionInfoBase
    {
        internal override string Name => "LOWER";
        protected override string ImplementationMethodName => "Lower";
    }
}
