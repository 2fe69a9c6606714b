using System.Collections.Generic;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// One traced node: its token, its result and the time it took.
    /// </summary>
    public class DiagnosticFormulaNode
    {
        /// <summary>
        /// Stands for a node that did not run, such as the branch of an IF that was not taken.
        /// </summary>
        public static DiagnosticFormulaNode NullNode { get; } = new DiagnosticFormulaNode();

        public string Token { get; set; }

        public object Result { get; set; }

        public long ElapsedTicks { get; set; }

        public List<DiagnosticFormulaNode> Children { get; set; } = new List<DiagnosticFormulaNode>();
    }
}
