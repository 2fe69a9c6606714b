using Renlerio.CalcEngine.Formulas;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// Handed in by the caller: changes a parsed formula before it is compiled.
    /// </summary>
    public interface IFormulaParseModifier
    {
        /// <returns>Whether the tree was changed.</returns>
        bool ModifyFormulaTree(string formulaKey, FormulaTree formulaTree);
    }
}
