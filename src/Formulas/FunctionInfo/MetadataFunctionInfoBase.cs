/*
 * Looks up implementations on MetadataFunctions by the argument expressions' types. A missing
 * overload gives null, which the base ToLinqExpression turns into an exception.
 */
using Renlerio.CalcEngine.Formulas.FunctionImplementations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo
{
    internal abstract class MetadataFunctionInfoBase : FunctionInfoBase
    {
        protected override MethodInfo GetMethodInfo(Expression[] parameters)
        {
            return typeof(MetadataFunctions).GetMethod(ImplementationMethodName, parameters.Select(p => p.Type).ToArray());
        }
    }
}
