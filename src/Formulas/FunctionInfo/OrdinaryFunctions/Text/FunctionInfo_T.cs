/*
 * Maps the formula name T to the OrdinaryFunctions method T, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_T : OrdinaryFunctionInfoBase
    {
        internal override string Name => "T";
        protected override string ImplementationMethodName => "T";
    }
}
