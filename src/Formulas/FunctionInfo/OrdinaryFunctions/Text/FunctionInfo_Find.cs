/*
 * Maps the formula name FIND to the OrdinaryFunctions method Find, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Find : OrdinaryFunctionInfoBase
    {
        internal override string Name => "FIND";
        protected override string ImplementationMethodName => "Find";
    }
}
