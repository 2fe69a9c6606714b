using System;
using Renlerio.CalcEngine.Formulas;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// Handed in by the caller: runs the functions and evaluates the [@name] and [&amp;name] tokens
    /// that the engine does not know.
    /// </summary>
    public interface IExternalFunctionExecutor
    {
        (ExternalFunctionExecutionFlags flags, object result) Execute(ExternalFunctionContext context, string functionName, object[] arguments);

        (ExternalTokenEvaluationFlags flags, object result) EvaluateToken(ExternalFunctionContext context, string tokenText, FormulaNodeType nodeType);

        /// <summary>
        /// True when the function takes the whole set of an aggregate argument.
        /// </summary>
        bool IsAggregateFunction(string functionName);

        bool IsAggregateArgument(string functionName, int argumentIndex);

        /// <summary>
        /// The type of an argument, or null when it is not known.
        /// </summary>
        Type GetArgumentType(string functionName, int argumentIndex);
    }
}
