/*
 * Maps the formula name TEXT to the OrdinaryFunctions method Text, chosen by argument types.
 */
namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Text
{
    internal class FunctionInfo_Text : OrdinaryFunctionInfoBase
    {
        internal override string Name => "TEXT";
        protected override string ImplementationMethodName => "Text";
    }
}
