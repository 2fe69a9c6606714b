/*
 * Maps the formula name ABS to the OrdinaryFunctions method Abs, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Mathematical
{
    internal class FunctionInfo_Abs : OrdinaryFunctionInfoBase
    {
        internal override string Name => "ABS";
        protected override string ImplementationMethodName => "Abs";
    }
}
