using Renlerio.Core.Trees;

namespace Renlerio.CalcEngine.Formulas
{
    /// <summary>
    /// A parsed formula.
    /// </summary>
    public class FormulaTree
    {
        public FormulaNode Root { get; set; }

        /// <summary>
        /// The tree, one node a line, indented by depth.
        /// </summary>
        public override string ToString() => Root.Print(n => n.Children);
    }
}
