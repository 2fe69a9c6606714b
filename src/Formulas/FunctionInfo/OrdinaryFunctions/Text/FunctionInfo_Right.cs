/*
 * Maps the formula name RIGHT to the OrdinaryFunctions method Right, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Right : OrdinaryFunctionInfoBase
    {
        internal override string Name => "RIGHT";
        protected override string ImplementationMethodName => "Right";
    }
}
