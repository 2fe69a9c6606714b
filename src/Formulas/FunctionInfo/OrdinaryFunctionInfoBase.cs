/*
 * Looks up implementations on OrdinaryFunctions by the argument expressions' types. When no
 * overload matches, it throws at once, naming the method and types, so it never returns null.
 */
using Renlerio.CalcEngine.Formulas.FunctionImplementations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo
{
    internal abstract class OrdinaryFunctionInfoBase : FunctionInfoBase
    {
        protected override MethodInfo GetMethodInfo(Expression[] parameters)
        {
            return typeof(FunctionImplementations.OrdinaryFunctions).GetMethod(ImplementationMethodName, parameters.Select(p => p.Type).ToArray()) ?? throw MethodNotFoundException(parameters.Select(p => p.Type));
        }
    }
}
