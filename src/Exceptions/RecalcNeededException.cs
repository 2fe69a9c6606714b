using System;

namespace Renlerio.CalcEngine.Exceptions
{
    /// <summary>
    /// Thrown when a formula reads a path that holds #RECALC!.
    /// </summary>
    public class RecalcNeededException : Exception
    {
        public RecalcNeededException(SelectionPath selectionPath)
            : base($"Selection path \"{selectionPath}\" needs to be recalculated.")
        {
            SelectionPath = selectionPath;
        }

        public SelectionPath SelectionPath { get; }
    }
}
