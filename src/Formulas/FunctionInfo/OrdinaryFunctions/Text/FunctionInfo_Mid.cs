/*
 * Maps the formula name MID to the OrdinaryFunctions method Mid, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Mid : OrdinaryFunctionInfoBase
    {
        internal override string Name => "MID";
        protected override string ImplementationMethodName => "Mid";
    }
}
