using System;
using Renlerio.CalcEngine.SpecialValues;

namespace Renlerio.CalcEngine.Exceptions
{
    /// <summary>
    /// Thrown when a formula reads a special value, or an external function returns one.
    /// </summary>
    public class SpecialValueException : Exception
    {
        public SpecialValueException(SelectionPath selectionPath, SpecialValue specialValue)
            : base($"Selection path \"{selectionPath}\" holds the special value {specialValue.GetString()}.")
        {
            SelectionPath = selectionPath;
            SpecialValue = specialValue;
        }

        public SelectionPath SelectionPath { get; }

        public SpecialValue SpecialValue { get; }
    }
}
