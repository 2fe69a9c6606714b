namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// Where an external function or token is evaluated.
    /// </summary>
    public class ExternalFunctionContext
    {
        public ExternalFunctionContext(SelectionPath selectionPath)
        {
            SelectionPath = selectionPath;
        }

        public SelectionPath SelectionPath { get; }
    }
}
