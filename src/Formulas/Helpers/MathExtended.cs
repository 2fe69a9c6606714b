/*
 * Numeric helpers for cutting a value to a number of decimals, copying a sign and comparing OLE
 * Automation dates.
 */
using System;

namespace Renlerio.CalcEngine.Formulas.Helpers
{
    public static class MathExtended
    {
        /// <summary>
        /// Scales by 10^decimals, floors, then scales back. Floor(2.567, 2) goes 256.7, then 256,
        /// then 2.56, and -2.561 gives -2.57.
        /// </summary>
        public static decimal Floor(decimal value, int decimals)
        {
            var factor = (decimal)Math.Pow(10, decimals);
            return Math.Floor(value * factor) / factor;
        }

        public static double Floor(double value, int decimals)
        {
            var factor = Math.Pow(10, decimals);
            return Math.Floor(value * factor) / factor;
        }

        public static decimal Ceiling(decimal value, int decimals)
        {
            var factor = (decimal)Math.Pow(10, decimals);
            return Math.Ceiling(value * factor) / factor;
        }

        public static double Ceiling(double value, int decimals)
        {
            var factor = Math.Pow(10, decimals);
            return Math.Ceiling(value * factor) / factor;
        }

        /// <summary>
        /// Math.Sign(0) is 0, so a zero y flips any nonzero x: CopySign(3, 0) gives -3.
        /// </summary>
        public static double CopySign(double x, double y) => Math.Sign(x) == Math.Sign(y) ? x : -x;

        /// <summary>
        /// An OA date counts whole days as 1.0, so one minute is about 1/1440 of a day.
        /// </summary>
        private const double OneMinuteOADate = 0.000694444447;

        public static bool IsWithin1Minute(in double oaDate1, in double oaDate2) => Math.Abs(oaDate1 - oaDate2) < OneMinuteOADate;
    }
}
