/*
 * Maps the formula name CLEAN to the OrdinaryFunctions method Clean, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Clean : OrdinaryFunctionInfoBase
    {
        internal override string Name => "CLEAN";
        protected override string ImplementationMethodName => "Clean";
    }
}
