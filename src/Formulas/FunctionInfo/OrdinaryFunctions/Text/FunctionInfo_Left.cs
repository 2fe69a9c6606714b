/*
 * Maps the formula name LEFT to the OrdinaryFunctions method Left, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Left : OrdinaryFunctionInfoBase
    {
        internal override string Name => "LEFT";
        protected override string ImplementationMethodName => "Left";
    }
}
