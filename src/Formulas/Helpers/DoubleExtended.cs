/*
 * IsNearZero holds only for zero, because double.Epsilon is the smallest positive double, and
 * IsInteger checks that truncation leaves no fraction, e.g. 3.0 passes and 3.5 does not.
 */
using System;

namespace Renlerio.CalcEngine.Formulas.Helpers
{
    internal static class DoubleExtended
    {
        #region Functions

        public static bool IsNearZero(this double value)
        {
            return Math.Abs(value) < double.Epsilon;
        }

        public static bool IsInteger(this double value)
        {
            var intPart = System.Math.Truncate(value);
            var difference = value - intPart;

            return difference.IsNearZero();
        }

        #endregion
    }
}
