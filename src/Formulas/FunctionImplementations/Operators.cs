/*
 * Division that throws DivideByZeroException for a zero divisor instead of returning infinity or
 * NaN.
 */
using System;

namespace Renlerio.CalcEngine.Formulas.FunctionImplementations
{
  internal static class Operators
  {
    public static double Divide(double dividend, double divisor)
    {
      if (divisor != 0.0)
      {
        return dividend / divisor;
      }
      else
      {
        throw new DivideByZeroException();
      }
    }
  }
}
