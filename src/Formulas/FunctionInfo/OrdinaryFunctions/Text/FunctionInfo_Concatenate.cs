/*
 * Maps the formula name CONCATENATE to the OrdinaryFunctions method Concatenate, chosen by
 * argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Concatenate : OrdinaryFunctionInfoBase
    {
        internal override string Name => "CONCATENATE";
        protected override string ImplementationMethodName => "Concatenate";
    }
}
