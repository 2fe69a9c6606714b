/*
 * Pairs a selection path with formula info; ToString prints "path=key" and needs FormulaInfo to be
 * set.
 */
namespace Renlerio.CalcEngine.Formulas
{
    public class FormulaRun
    {
        public SelectionPath SelectionPath { get; set; }

        public FormulaInfo FormulaInfo { get; set; }

        public override string ToString() => $"{SelectionPath}={FormulaInfo.Key}";
    }
}
