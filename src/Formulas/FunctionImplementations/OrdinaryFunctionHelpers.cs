using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.CalcEngine.Extensions;
using static System.Math;

namespace Renlerio.CalcEngine.Formulas.FunctionImplementations
{

  /// <summary>
  /// Provides helper methods for function implementations.
  /// </summary>
  internal static class OrdinaryFunctionHelpers
  {

    /// <summary>
    /// All text matching goes through the current culture, so results can differ between locales.
    /// </summary>
    private const StringComparison TextOperationStringComparison = StringComparison.CurrentCulture;

    /// <remarks>
    /// For some weird reason, <see cref="System.Random"/> does not have a static instance already
    /// available, so we create one. We wish to create only a single instance so we do not
    /// increase the likelihood of producing the same set of random numbers as Random uses the
    /// current time to establish its seed. Initiating more than one such instance will therefore
    /// increase the likelihood of producing the same set of random numbers.
    /// </remarks>
    internal static Random Rand { get; } = new Random();
    internal static DateTime OADateZero { get; } = DateTime.FromOADate(0);

    /// <summary>
    /// Truncates toward zero before multiplying, so 5.7 gives 5! = 120, and both 0 and values
    /// between 0 and 1 give 1. Negative input is rejected. The product is held in a double.
    /// </summary>
    internal static double FactImpl(double value)
    {
      var intValue = (long)Truncate(value);
      // The check is made after truncation, so -0.5 truncates to 0 and returns 1 instead of
      // throwing.
      if (intValue < 0) throw new ArgumentException(string.Format("Argument must be non-negative:  {0}.", value), nameof(value));
      if (intValue == 0) return 1;
      var product = 1d;
      for (; intValue > 1; intValue--)
      {
        product *= intValue;
      }
      return product;
    }

    /// <summary>
    /// Replaces only the occurrence at the zero-based position iteration in the list of matches;
    /// for example, "a-b-c" with "-" and iteration 1 gives "a-bXc".
    /// </summary>
    internal static string SubstituteImpl(this string s, string oldValue, string newValue, int iteration)
    {
      if (s == null) throw new ArgumentNullException(nameof(s));
      if (oldValue == null) throw new ArgumentNullException(nameof(oldValue));
      if (newValue == null) throw new ArgumentNullException(nameof(newValue));
      // When there is no match, the input is returned unchanged and no iteration is looked up.
      if (!s.Contains(oldValue)) return s;
      // An iteration past the last match makes ElementAt throw.
      return s.Replace(s.EnumMatchPositions(oldValue).ElementAt(iteration), oldValue.Length, newValue);
    }

    /// <summary>
    /// Trims both ends, then collapses each run of spaces into a single space; for example, "  a
    /// b " gives "a b". Only the space character is collapsed, not tabs.
    /// </summary>
    internal static string TrimImpl(this string s)
    {
      if (s == null) throw new ArgumentNullException(nameof(s));
      return new string(CollapseSpaces(s.Trim()).ToArray());
    }

    /// <summary>
    /// Yields the start of each non-overlapping match from left to right; for example, "aaaa" with
    /// "aa" gives 0 and 2. An empty search string is rejected because it would never advance.
    /// </summary>
    internal static IEnumerable<int> EnumMatchPositions(this string s, string find)
    {
      if (s == null) throw new ArgumentNullException(nameof(s), $"{nameof(s)} must not be null.");
      if (find == null) throw new ArgumentNullException(nameof(find), $"{nameof(find)} must not be null.");
      if (string.Equals(find, string.Empty)) throw new ArgumentException($"{nameof(find)} must not be empty.", nameof(find));
      var pos = s.IndexOf(find, StringComparison.CurrentCulture);
      while (pos >= 0 && pos < s.Length)
      {
        yield return pos;
        // Restarts after the end of the current match, which keeps matches from overlapping.
        pos = s.IndexOf(find, pos + find.Length, StringComparison.CurrentCulture);
      }
    }

    /// <summary>
    /// Returns a copy with length characters from position replaced. A position equal to the string
    /// length is allowed and appends the text.
    /// </summary>
    internal static string Replace(this string s, int position, int length, string replacementString)
    {
      if (s == null) throw new ArgumentNullException(nameof(s));
      if (replacementString == null) throw new ArgumentNullException(nameof(replacementString));
      if (position < 0 || position > s.Length) throw new ArgumentOutOfRangeException(nameof(position));
      if (length < 0 || length > s.Length - position) throw new ArgumentOutOfRangeException(nameof(length));
      return s.Substring(0, position) + (replacementString ?? string.Empty) + s.Substring(position + length);
    }

    /// <summary>
    /// The type is cast to int, dropping any fraction. Type 2 numbers Monday as 1 through Sunday as
    /// 7, type 3 numbers Monday as 0 through Sunday as 6, and any other value falls back to type 1.
    /// </summary>
    internal static int WeekdayImpl(DateTime dateTime, double type)
    {
      var dow = dateTime.DayOfWeek;
      var returnType = (int)type;
      switch (returnType)
      {
        case 2: return GetDowType2(dow);
        case 3: return GetDowType3(dow);
        case 1: default: return GetDowType1(dow);
      }
    }

    /// <summary>
    /// Sunday=1 through Saturday=7.
    /// </summary>
    internal static int GetDowType1(DayOfWeek dow)
    {
      switch (dow)
      {
        case DayOfWeek.Sunday: return 1;
        case DayOfWeek.Monday: return 2;
        case DayOfWeek.Tuesday: return 3;
        case DayOfWeek.Wednesday: return 4;
        case DayOfWeek.Thursday: return 5;
        case DayOfWeek.Friday: return 6;
        case DayOfWeek.Saturday: return 7;
      }
      // Reached only for a DayOfWeek value outside the seven named days.
      throw new ArgumentOutOfRangeException(nameof(dow), dow, null);
    }

    /// <summary>
    /// Monday=1 through Sunday=7.
    /// </summary>
    internal static int GetDowType2(DayOfWeek dow)
    {
      switch (dow)
      {
        case DayOfWeek.Sunday: return 7;
        case DayOfWeek.Monday: return 1;
        case DayOfWeek.Tuesday: return 2;
        case DayOfWeek.Wednesday: return 3;
        case DayOfWeek.Thursday: return 4;
        case DayOfWeek.Friday: return 5;
        case DayOfWeek.Saturday: return 6;
      }
      throw new ArgumentOutOfRangeException(nameof(dow), dow, null);
    }

    /// <summary>
    /// Monday=0 through Sunday=6.
    /// </summary>
    internal static int GetDowType3(DayOfWeek dow)
    {
      switch (dow)
      {
        case DayOfWeek.Sunday: return 6;
        case DayOfWeek.Monday: return 0;
        case DayOfWeek.Tuesday: return 1;
        case DayOfWeek.Wednesday: return 2;
        case DayOfWeek.Thursday: return 3;
        case DayOfWeek.Friday: return 4;
        case DayOfWeek.Saturday: return 5;
      }
      throw new ArgumentOutOfRangeException(nameof(dow), dow, null);
    }
    /// <summary>
    /// Drops each space that follows another space, keeping the first one of every run. Other
    /// whitespace characters pass through unchanged.
    /// </summary>
    internal static IEnumerable<char> CollapseSpaces(string str)
    {
      var wasLastCharSpace = false;
      foreach (var c in str)
      {
        var isSpace = c == ' ';
        if (!(isSpace && wasLastCharSpace)) yield return c;
        wasLastCharSpace = isSpace;
      }
    }
  }
}
