using System;

namespace Renlerio.CalcEngine.Exceptions
{
    /// <summary>
    /// Thrown when the external function executor does not know a function.
    /// </summary>
    public class FunctionNotFoundException : Exception
    {
        public FunctionNotFoundException(SelectionPath selectionPath, string functionName)
            : base($"Function \"{functionName}\" was not found, at selection path \"{selectionPath}\".")
        {
            SelectionPath = selectionPath;
            FunctionName = functionName;
        }

        public SelectionPath SelectionPath { get; }

        public string FunctionName { get; }
    }
}
