using System;

namespace Renlerio.CalcEngine.Exceptions
{
    /// <summary>
    /// Thrown when the external function executor finds a token invalid.
    /// </summary>
    public class InvalidExternalTokenException : Exception
    {
        public InvalidExternalTokenException(SelectionPath selectionPath, string tokenText)
            : base($"Token \"{tokenText}\" is invalid, at selection path \"{selectionPath}\".")
        {
            SelectionPath = selectionPath;
            TokenText = tokenText;
        }

        public SelectionPath SelectionPath { get; }

        public string TokenText { get; }
    }
}
