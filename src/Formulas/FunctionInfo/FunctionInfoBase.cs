/*
 * Describes one formula function. A subclass supplies the formula-facing Name and the name of an
 * implementation method, and GetMethodInfo finds that method from the argument expressions' types.
 * ToLinqExpression then emits a static call to it with those expressions as arguments. When no
 * method is found, it throws an exception naming the method and the types.
 */
using AgileObjects.ReadableExpressions;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo
{
    internal abstract class FunctionInfoBase
    {
        internal abstract string Name { get; }
        protected abstract string ImplementationMethodName { get; }
        protected abstract MethodInfo GetMethodInfo(Expression[] parameters);

        internal virtual Expression ToLinqExpression(FormulaInputs inputs, Expression[] parameters)
        {
            var methodInfo = GetMethodInfo(parameters);
            if (methodInfo is null)
                throw MethodNotFoundException(parameters.Select(p => p.Type));
            return Expression.Call(methodInfo, parameters);
        }

        protected Exception MethodNotFoundException(System.Collections.Generic.IEnumerable<System.Type> parameterTypes) => new Exception($"Method \"{ImplementationMethodName}\" not found with given parameter types ({string.Join(", ", parameterTypes.Select(p => p.ToReadableString()))})");
    }
}
