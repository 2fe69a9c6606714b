namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// The traced nodes of one debug formula run.
    /// </summary>
    public class DiagnosticFormulaTree
    {
        public DiagnosticFormulaNode Root { get; set; }
    }
}
