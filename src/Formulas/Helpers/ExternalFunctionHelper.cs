/*
 * Wraps calls to an IExternalFunctionExecutor, giving each call a new ExternalFunctionContext for
 * the given selection path. It turns the flags the executor returns into engine exceptions and
 * passes other results back unchanged.
 */
using System.Runtime.CompilerServices;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Exceptions;

namespace Renlerio.CalcEngine.Formulas.Helpers
{
    internal static class ExternalFunctionHelper
    {
        /// <summary>
        /// FunctionNotFound is tested before SpecialValue, so it wins when both flags are set. With
        /// SpecialValue set, the result is cast to SpecialValues.SpecialValue and thrown inside a
        /// SpecialValueException instead of being returned.
        /// </summary>
        public static object ExecuteExternalFunction(SelectionPath selectionPath, IExternalFunctionExecutor externalFunctions, string functionName, object[] arguments)
        {
            var fctx = new ExternalFunctionContext(selectionPath);
            var (flags, result) = externalFunctions.Execute(fctx, functionName, arguments);
            if (flags.HasFlag(ExternalFunctionExecutionFlags.FunctionNotFound))
                throw new FunctionNotFoundException(selectionPath, functionName);
            if (flags.HasFlag(ExternalFunctionExecutionFlags.SpecialValue))
                throw new SpecialValueException(selectionPath, (SpecialValues.SpecialValue)result);
            return result;
        }

        /// <summary>
        /// The result comes back unchanged unless the InvalidToken flag is set.
        /// </summary>
        public static object EvaluateExternalToken(SelectionPath selectionPath, IExternalFunctionExecutor externalFunctions, string tokenText, FormulaNodeType nodeType)
        {
            var fctx = new ExternalFunctionContext(selectionPath);
            var (flags, result) = externalFunctions.EvaluateToken(fctx, tokenText, nodeType);
            if (flags.HasFlag(ExternalTokenEvaluationFlags.InvalidToken))
                throw new InvalidExternalTokenException(selectionPath, tokenText);
            return result;
        }
    }
}
