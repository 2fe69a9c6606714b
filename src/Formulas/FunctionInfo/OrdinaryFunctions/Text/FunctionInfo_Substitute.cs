/*
 * Maps the formula name SUBSTITUTE to the OrdinaryFunctions method Substitute, chosen by argument
 * types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Substitute : OrdinaryFunctionInfoBase
    {
        internal override string Name => "SUBSTITUTE";
        protected override string ImplementationMethodName => "Substitute";
    }
}
