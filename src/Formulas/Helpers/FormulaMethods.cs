/*
 * Holds MethodInfo handles for expression building, looked up once by reflection when the class is
 * first used. Each lookup lists its parameter types, so the intended overload is chosen among
 * same-named methods.
 */
using System.Reflection;
using Renlerio.CalcEngine.Formulas.FunctionImplementations;

namespace Renlerio.CalcEngine.Formulas.Helpers
{
    internal static class FormulaMethods
    {
        /// <summary>
        /// Closes Optional&lt;&gt; over argType and finds its ToOptional method taking that type.
        /// For example, double gives Optional&lt;double&gt;.ToOptional(double), and FailIfNull
        /// throws if no such method exists.
        /// </summary>
        internal static MethodInfo ToOptional(System.Type argType) => FailIfNull(typeof(Optional<>).MakeGenericType(argType).GetMethod("ToOptional", new[] { argType }));
        /// <summary>
        /// This extension turns a failed reflection lookup into an immediate exception, instead of
        /// passing a null on to expression building.
        /// </summary>
        internal static MethodInfo FailIfNull(this MethodInfo methodInfo)
        {
            if (methodInfo is null)
                throw new System.Exception("MethodInfo is null");
            return methodInfo;
        }

        internal static readonly MethodInfo Divide = typeof(Operators).GetMethod("Divide", new[] { typeof(double), typeof(double) });
        internal static readonly MethodInfo Concat = typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string) });

        internal static readonly MethodInfo Concatenate              = typeof(OrdinaryFunctions).GetMethod("Concatenate", new[] { typeof(object[]) });
        internal static readonly MethodInfo CountIf                  = typeof(AggregateFunctions).GetMethod("CountIf", new[] { typeof(object[]), typeof(System.Func<object, bool>) });
        /// <summary>
        /// The two SumIf overloads differ by whether a separate double sum range follows the
        /// criteria range. Without it, the test runs on the doubles themselves; with it, the test
        /// runs on objects.
        /// </summary>
        internal static readonly MethodInfo SumIfWithoutSumRange     = typeof(AggregateFunctions).GetMethod("SumIf", new[] { typeof(double[]), typeof(System.Func<double, bool>) });
        internal static readonly MethodInfo SumIfWithSumRange        = typeof(AggregateFunctions).GetMethod("SumIf", new[] { typeof(object[]), typeof(System.Func<object, bool>), typeof(double[]) });
        internal static readonly MethodInfo IndexNum                 = typeof(AggregateFunctions).GetMethod("Index", new[] { typeof(double[]), typeof(double), typeof(double) });
        internal static readonly MethodInfo IndexStr                 = typeof(AggregateFunctions).GetMethod("Index", new[] { typeof(string[]), typeof(double), typeof(double) });

        internal static readonly MethodInfo SelectionPathFor         = typeof(SelectionPath).GetMethod("For", new[] { typeof(string), typeof(string), typeof(bool) });
        internal static readonly MethodInfo SelectionPathForRuleFlag = typeof(SelectionPath).GetMethod("ForRuleFlag", new[] { typeof(string), typeof(string) });
    }
}
