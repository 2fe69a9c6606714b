/*
 * Maps the formula name CHAR to the OrdinaryFunctions method Char, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Char : OrdinaryFunctionInfoBase
    {
        internal override string Name => "CHAR";
        protected override string ImplementationMethodName => "Char";
    }
}
