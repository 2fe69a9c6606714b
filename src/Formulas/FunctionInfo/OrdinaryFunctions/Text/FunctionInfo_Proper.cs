/*
 * Maps the formula name PROPER to the OrdinaryFunctions method Proper, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Proper : OrdinaryFunctionInfoBase
    {
        internal override string Name => "PROPER";
        protected override string ImplementationMethodName => "Proper";
    }
}
