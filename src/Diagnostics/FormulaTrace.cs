namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// One formula run.
    /// </summary>
    public class FormulaTrace
    {
        public SelectionPath SelectionPath { get; set; }

        public string FormulaKey { get; set; }

        public object Result { get; set; }

        public long ElapsedTicks { get; set; }

        /// <summary>
        /// The traced nodes of a debug formula; null for others.
        /// </summary>
        public DiagnosticFormulaTree DiagnosticTree { get; set; }
    }
}
