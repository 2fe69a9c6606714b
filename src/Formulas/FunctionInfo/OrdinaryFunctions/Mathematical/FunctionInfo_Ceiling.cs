/*
 * Maps the formula name CEILING to the OrdinaryFunctions method Ceiling, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Mathematical
{
    internal class FunctionInfo_Ceiling : OrdinaryFunctionInfoBase
    {
        internal override string Name => "CEILING";
        protected override string ImplementationMethodName => "Ceiling";
    }
}
