/*
 * Maps the formula name VALUE to the OrdinaryFunctions method Value, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Value : OrdinaryFunctionInfoBase
    {
        internal override string Name => "VALUE";
        protected override string ImplementationMethodName => "Value";
    }
}
