/*
 * Spreadsheet-style aggregates over arrays: counting and summing the elements that pass a
 * caller-supplied predicate, and picking one element by a 1-based position. The two-array SumIf
 * tests one array and adds the values at the matching positions of the other. Index truncates its
 * selector and treats 0 like 1.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renlerio.CalcEngine.Extensions;
using Renlerio.CalcEngine.Exceptions;
using MoreLinq;
using static System.Math;
using static Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctionHelpers;
using static Renlerio.CalcEngine.Formulas.FunctionImplementations.Operators;

namespace Renlerio.CalcEngine.Formulas.FunctionImplementations
{
  [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId="Index")]
  public static class AggregateFunctions
  {
    public static double CountIf(object[] array, Func<object, bool> condition)
    {
      return array.Count(condition);
    }

    public static double SumIf(double[] array, Func<double, bool> condition)
    {
      return array.Where(condition).Sum();
    }

    public static double SumIf(object[] checkValues, Func<object, bool> condition, double[] sumValues)
    {
      if (checkValues.Length != sumValues.Length)
      {
        throw new InvalidOperationException(string.Format("{0} (length {1}) and {2} (length {3}) must have the same length.", nameof(checkValues), checkValues.Length, nameof(sumValues), sumValues.Length));
      }

      // Index pairs each check value with its position as Key, so a match at position 2 adds
      // sumValues[2]; the length check above keeps that lookup in range.
      return checkValues
        .Index()
        .Where(x => condition(x.Value))
        .Sum(x => sumValues[x.Key]);
    }

    public static double Index(double[] propertyValues, double rowNumber, double selectionIndex)
    {
      // Truncate rounds toward zero, so -0.7 becomes 0 and selects the first element.
      var index = (int)Truncate(selectionIndex);
      if (!index.IsInRange(0, propertyValues.Length) || propertyValues.Length == 0)
      {
        throw new FunctionArgumentIndexOutOfRangeException(nameof(Index), index, (0, propertyValues.Length));
      }
      // The selector is 1-based, with 0 also taken as the first element: 2.9 truncates to 2 and
      // returns element 1.
      var actualIndex = index == 0 ? 0 : index - 1;
      return propertyValues[actualIndex];
    }

    public static string Index(string[] propertyValues, double rowNumber, double selectionIndex)
    {
      var index = (int)Truncate(selectionIndex);
      if (!index.IsInRange(0, propertyValues.Length) || propertyValues.Length == 0)
      {
        throw new FunctionArgumentIndexOutOfRangeException(nameof(Index), index, (0, propertyValues.Length));
      }
      var actualIndex = index == 0 ? 0 : index - 1;
      return propertyValues[actualIndex];
    }
  }
}
