/*
 * Maps the formula name UPPER to the OrdinaryFunctions method Upper, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Upper : OrdinaryFunctionInfoBase
    {
        internal override string Name => "UPPER";
        protected override string ImplementationMethodName => "Upper";
    }
}
