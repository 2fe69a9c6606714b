/*
 * Maps the formula name ASIN to the OrdinaryFunctions method Asin, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Mathematical
{
    internal class FunctionInfo_Asin : OrdinaryFunctionInfoBase
    {
        internal override string Name => "ASIN";
        protected override string ImplementationMethodName => "Asin";
    }
}
