using System;

namespace Renlerio.CalcEngine.Exceptions
{
    /// <summary>
    /// Thrown when a function's index argument lies outside the range it accepts.
    /// </summary>
    public class FunctionArgumentIndexOutOfRangeException : Exception
    {
        public FunctionArgumentIndexOutOfRangeException(string functionName, int index, (int min, int max) range)
            : base($"Function {functionName}: index {index} is outside the range {range.min} to {range.max}.")
        {
            FunctionName = functionName;
        }

        public string FunctionName { get; }
    }
}
