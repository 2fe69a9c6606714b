/*
 * Chooses how a formula value is read as a condition. EvaluateCondition returns the bool
 * overload's MethodInfo for bool values and the double overload's for every other type.
 */
using System.Reflection;

namespace Renlerio.CalcEngine.Formulas.Helpers
{
    internal static class FormulaHelperMethods
    {
        internal static MethodInfo EvaluateCondition(System.Type valueType)
        {
            if (valueType == typeof(bool))
                return EvaluateConditionBoolean;
            return EvaluateConditionNumeric;
        }

        private static readonly MethodInfo EvaluateConditionBoolean = typeof(FormulaHelperImplementations).GetMethod("EvaluateCondition", new[] { typeof(bool) });
        private static readonly MethodInfo EvaluateConditionNumeric = typeof(FormulaHelperImplementations).GetMethod("EvaluateCondition", new[] { typeof(double) });
    }

    internal static class FormulaHelperImplementations
    {
        public static bool EvaluateCondition(bool value) => value;
        /// <summary>
        /// Any nonzero value counts as true: 0 gives false, while -1, 0.5 and NaN give true.
        /// </summary>
        public static bool EvaluateCondition(double value) => value != 0;
    }
}
