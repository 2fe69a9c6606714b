/*
 * Implements formula functions as static overloads grouped by topic. Dates and times are OLE
 * Automation date numbers, and text inputs are parsed with the current culture. Shorter overloads
 * fill in defaults and call the full overload. Financial results are rounded to two decimals by
 * RoundToNearestCent. Payments made at the start of a period (type 1) are adjusted through
 * ModPayment, so Fv, Pv, Nper and Rate share one annuity relation.
 */
using Renlerio.CalcEngine.Extensions;
using Renlerio.CalcEngine.Formulas.Helpers;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.CalcEngine.Formulas.FunctionImplementations
{
    internal static partial class OrdinaryFunctions
    {
        #region Information

          public static double N(double value) => value;
          /// <summary>
          /// double.Parse uses the current culture and throws on text that is not a number.
          /// </summary>
          public static double N(string value) => double.Parse(value);
          public static double N(bool  value) => value ? 1 : 0;

        #endregion

        #region Date

          /// <summary>
          /// Each argument is truncated to an integer, so Date(2020.9, 1, 1) uses the year 2020.
          /// Dates out of range throw.
          /// </summary>
          public static double Date (double year, double month, double day) => new DateTime((Int32)year, (Int32)month, (Int32)day).ToOADate();
          public static double Datevalue (String date_string) => DateTime.Parse(date_string).ToOADate();
          public static double Day (double date) => DateTime.FromOADate(date).Day;
          public static double Day (String date_string) => DateTime.Parse(date_string).Day;
          public static double Hour (double time) => DateTime.FromOADate(time).Hour;
          public static double Hour (String time_string) => DateTime.Parse(time_string).Hour;
          public static double Minute (double time) => DateTime.FromOADate(time).Minute;
          public static double Minute (String time_string) => DateTime.Parse(time_string).Minute;
          public static double Month (double date) => DateTime.FromOADate(date).Month;
          public static double Month (String date_string) => DateTime.Parse(date_string).Month;
          public static double Now () => DateTime.Now.ToOADate();
          public static double Second (double time) => DateTime.FromOADate(time).Second;
          public static double Second (String time_string) => DateTime.Parse(time_string).Second;
          /// <summary>
          /// The time is added to OrdinaryFunctionHelpers.OADateZero, so a time of 12:00 adds 0.5
          /// to that base date's OA value.
          /// </summary>
          public static double Time (double hour, double minutes, double seconds) => (OrdinaryFunctionHelpers.OADateZero + new TimeSpan((Int32)hour, (Int32)minutes, (Int32)seconds)).ToOADate();
          public static double Timevalue (String time_string) => (OrdinaryFunctionHelpers.OADateZero + TimeSpan.Parse(time_string)).ToOADate();
          public static double Today () => DateTime.Today.ToOADate();
          public static double Weekday (double date, double type) => OrdinaryFunctionHelpers.WeekdayImpl(DateTime.FromOADate(date), type);
          /// <summary>
          /// Without a type, weekday numbering uses type 1.
          /// </summary>
          public static double Weekday (double date) => Weekday(date, 1);
          public static double Weekday (String date, double type) => OrdinaryFunctionHelpers.WeekdayImpl(DateTime.Parse(date), type);
          public static double Weekday (String date) => Weekday(date, 1);
          public static double Year (double date) => DateTime.FromOADate(date).Year;
          public static double Year (String date_string) => DateTime.Parse(date_string).Year;

        #endregion

        #region Financial

          /// <summary>
          /// Future value is -(adjusted payment) * ((1 + rate)^numper - 1) / rate - pval * (1 +
          /// rate)^numper. For example, Fv(0.1, 2, -100) = 100 * 0.21 / 0.1 = 210.
          /// </summary>
          public static double Fv (double rate, double numper, double paymt, double pval, double type)
          {
              double r = Math.Pow(1 + rate, numper);
              return RoundToNearestCent(-ModPayment(paymt, rate, (Int32)type) * (r - 1) / rate - pval * r);
          }

          public static double Fv (double rate, double numper, double paymt, double pval) => Fv(rate, numper, paymt, pval, 0);
          public static double Fv (double rate, double numper, double paymt) => Fv(rate, numper, paymt, 0, 0);
          /// <summary>
          /// Interest for period per is the balance after per - 1 periods times the rate; the
          /// balance is rounded before the multiplication. With payments at period start (type 1)
          /// the first period has no interest and the others are discounted by one period.
          /// </summary>
          public static double Ipmt(double rate, double per, double nper, double pval, double fval, double type) => (Int32)type == 1 && per == 1 ? 0 : RoundToNearestCent(Fv(rate, per - 1, Pmt(rate, nper, pval, fval, type), pval, type) * rate / ((Int32)type == 1 ? 1 + rate : 1));
          public static double Ipmt(double rate, double per, double nper, double pval, double fval) => Ipmt(rate, per, nper, pval, fval, 0);
          public static double Ipmt(double rate, double per, double nper, double pval) => Ipmt(rate, per, nper, pval, 0, 0);

          /// <summary>
          /// Solves the same annuity relation for the number of periods with logarithms. For
          /// example, Nper(0.1, -100, 0, 210): z = -1000, (z - 210) / (z + 0) = 1.21, and log 1.21
          /// / log 1.1 = 2.
          /// </summary>
          public static double Nper (double rate, double paymt, double pval, double fval, double type)
          {
              double z = ModPayment(paymt, rate, (Int32)type) / rate;
              return Math.Log((z - fval) / (z + pval)) / Math.Log(1 + rate);
          }

          public static double Nper(double rate, double paymt, double pval, double fval) => Nper(rate, paymt, pval, fval, 0);
          public static double Nper(double rate, double paymt, double pval) => Nper(rate, paymt, pval, 0, 0);

          /// <summary>
          /// The payment balances pval grown over nper periods against fval. Pmt(0.1, 2, 1000): p =
          /// 1.21, pmt = 0.1 / 0.21 * -1210 = -576.19. With type 1 it is divided by 1.1, giving
          /// -523.81.
          /// </summary>
          public static double Pmt(double rate, double nper, double pval, double fval, double type)
          {
                double p = Math.Pow(1 + rate, nper);
                double pmt = rate / (p - 1) * -(pval * p + fval);
                if ((Int32)type == 1)
                    pmt = pmt / (1 + rate);
                return RoundToNearestCent(pmt);
          }
          public static double Pmt(double rate, double nper, double pval, double fval) => Pmt(rate, nper, pval, fval, 0);
          public static double Pmt(double rate, double nper, double pval) => Pmt(rate, nper, pval, 0, 0);
          /// <summary>
          /// rate, nper and pval are required, while fval and type are optional. The four cases
          /// with all required arguments present map to 31, 29, 30 and 28. Any other mask means a
          /// required argument is missing, and the exception lists those names. Case 29 passes fval
          /// 0 explicitly so the given type is kept.
          /// </summary>
          public static double Pmt(Optional<double> rate, Optional<double> nper, Optional<double> pval, Optional<double> fval, Optional<double> type)            // Overloaded having optional arguments
          {
              // Arg HasValue: rate, nper, pval, fval, type, e.g., 11111 => 31,
              switch (GetHasValueBits(rate, nper, pval, fval, type))
              {
                  case 31:
                      return Pmt(rate.Value, nper.Value, pval.Value, fval.Value, type.Value);
                  case 29:
                      return Pmt(rate.Value, nper.Value, pval.Value, 0, type.Value);
                  case 30:
                      return Pmt(rate.Value, nper.Value, pval.Value, fval.Value);
                  case 28:
                      return Pmt(rate.Value, nper.Value, pval.Value);
                  default:
                      throw new ArgumentException("Missing one or more required arguments:  " + ShowMissingRequiredArgs(
                                                                                              ("rate", rate, IsRequired: true),
                                                                                              ("nper", nper, IsRequired: true),
                                                                                              ("pval", pval, IsRequired: true),
                                                                                              ("fval", fval, IsRequired: false),
                                                                                              ("type", type, IsRequired: false)
                                                                                          ));
              }

              static string ShowMissingRequiredArgs(params (string Name, IOptional Optional, bool IsRequired)[] args) =>
                            string.Join(", ", args.Where(a => a.IsRequired && (!a.Optional.HasValue)).Select(a => a.Name));
              // The list is reversed so the last argument takes bit 0. With only fval missing,
              // type = 1, pval = 4, nper = 8 and rate = 16, which adds up to 29.
              static uint GetHasValueBits(params IOptional[] optionalArgs) =>
                            GetBitsForBools(optionalArgs.Select(a => a.HasValue).Reverse());
              static uint GetBitsForBools(IEnumerable<bool> bools) =>
                            bools.Index().Aggregate(0u, (acc, boolVal) => boolVal.Value ? acc | (1u << boolVal.Key) : acc);
          }

          /// <summary>
          /// The principal part is the payment minus its interest part. For per 1 of Pmt(0.1, 2,
          /// 1000): -576.19 - (-100) = -476.19.
          /// </summary>
          public static double Ppmt(double rate, double per, double nper, double pval, double fval, double type) => RoundToNearestCent(Pmt(rate, nper, pval, fval, type) - Ipmt(rate, per, nper, pval, fval, type));
          public static double Ppmt(double rate, double per, double nper, double pval, double fval) => Ppmt(rate, per, nper, pval, fval, 0);
          public static double Ppmt(double rate, double per, double nper, double pval) => Ppmt(rate, per, nper, pval, 0, 0);

          /// <summary>
          /// Inverts Fv: Pv(0.1, 2, -100) = 210 / 1.21, which rounds to 173.55.
          /// </summary>
          public static double Pv(double rate, double numper, double paymt, double fval, double type)
          {
              double r = Math.Pow(1 + rate, numper);
              return RoundToNearestCent(-(ModPayment(paymt, rate, (Int32)type) / rate * (r - 1) + fval) / r);
          }
          public static double Pv(double rate, double numper, double paymt, double fval) => Pv(rate, numper, paymt, fval, 0);
          public static double Pv(double rate, double numper, double paymt) => Pv(rate, numper, paymt, 0, 0);

          /// <summary>
          /// Without a guess, the search starts at a rate of 0.1.
          /// </summary>
          public static double Rate(double nper, double pmt, double pval, double fval, double type) => Rate(nper, pmt, pval, fval, type, .1);
          public static double Rate(double nper, double pmt, double pval, double fval) => Rate(nper, pmt, pval, fval, 0, .1);
          public static double Rate(double nper, double pmt, double pval) => Rate(nper, pmt, pval, 0, 0, .1);

          /// <summary>
          /// Newton's method from guess on the annuity relation that Pv, Fv and Pmt use,
          /// pval * (1 + r)^nper + pmt * (1 + r * type) * ((1 + r)^nper - 1) / r + fval = 0,
          /// until the rate settles; not rounded, since a rate is not money.
          /// </summary>
          public static double Rate(double nper, double pmt, double pval, double fval, double type, double guess)
          {
              double Balance(double r)
              {
                  double p = Math.Pow(1 + r, nper);
                  return pval * p + ModPayment(pmt, r, (Int32)type) * (p - 1) / r + fval;
              }
              const double step = 1e-7;
              var rate = guess;
              for (var iteration = 0; iteration < 100; iteration++)
              {
                  var balance = Balance(rate);
                  // The slope is estimated by a forward difference of width step. If an estimate
                  // turns into NaN, the convergence test can never pass, and the loop runs out.
                  var next = rate - balance * step / (Balance(rate + step) - balance);
                  if (Math.Abs(next - rate) < 1e-10)
                      return next;
                  rate = next;
              }
              // After 100 steps in which the rate moved by 1e-10 or more each time, it gives up.
              throw new ArgumentException("RATE did not settle from the guess " + guess + ".");
          }

          /// <summary>
          /// Steps through periods 0 to end - 1. Each charge is the remaining book value times
          /// factor / life, and only charges for periods from start on are summed. start and end
          /// are truncated to whole periods. For example, with cost 1000, salvage 100, life 5,
          /// start 0, end 1 and factor 2, the rate is 0.4 and the result is 400.
          /// </summary>
          public static double Vdb(double cost, double salvage, double life, double start, double end, double factor, bool switchnot)
          {
              // factor becomes the rate per period from here on.
              factor = factor / life;
              var curdepreciation = 0d;
              var value = 0d;
              for (int period = 0, periodlength = (Int32)end; period < periodlength; period++)
              {
                  double decline = cost - curdepreciation;
                  double currentDepreciationCharge = decline * factor;

                  // When a declining-balance charge would drop the book value below salvage, it
                  // switches to straight-line over the remaining life unless switchnot is set.
                  if ((decline - currentDepreciationCharge) < salvage)
                  {
                      if (!switchnot)
                          currentDepreciationCharge = (cost - curdepreciation - salvage) / (life - period);
                  }

                  if (period >= (Int32)start)
                      value += currentDepreciationCharge;

                  curdepreciation += currentDepreciationCharge;
              }
              // Only the total is rounded, while the book value carried between periods is not.
              return RoundToNearestCent(value);
          }

          public static double Vdb(double cost, double salvage, double life, double start, double end, double factor) => Vdb(cost, salvage, life, start, end, factor, false);
          public static double Vdb(double cost, double salvage, double life, double start, double end) => Vdb(cost, salvage, life, start, end, 2, false);

          private static double RoundToNearestCent(double value) => Math.Round(value, 2);
          /// <summary>
          /// Type 1 scales the payment by (1 + rate), because a payment at the start of a period
          /// earns one more period. Any other type counts as end of period.
          /// </summary>
          private static double ModPayment(double paymentAmount, double interestRate, Int32 type) => type == 1 ? paymentAmount * (1 + interestRate) : paymentAmount;

        #endregion

        #region Logical

          public static bool Islogical(object value) => value is bool;
          /// <summary>
          /// Only exactly 0.0 is false, so Not returns true only for it.
          /// </summary>
          public static bool Not(double value) => value == 0.0;
          public static bool Not(bool value) => !value;

        #endregion

        #region Math

        public static double Abs (double value) => Math.Abs(value);
        public static double Acos (double value) => Math.Acos(value);
        public static double Asin (double value) => Math.Asin(value);
        public static double Atan (double value) => Math.Atan(value);
        /// <summary>
        /// Takes x before y and swaps them for Math.Atan2.
        /// </summary>
        public static double Atan2 (double x, double y) => Math.Atan2(y,x);
        /// <summary>
        /// Rounds up to a multiple of signif, so Ceiling(7, 5) = 10 and Ceiling(-7, 5) = -5.
        /// </summary>
        public static double Ceiling (double value, double signif) => Math.Ceiling(value / signif) * signif;
        public static double Cos (double angle) => Math.Cos(angle);
        public static double Cosh(double value) => Math.Cosh(value);
        public static double Degrees (double angle) => angle * 180 / Math.PI;
        /// <summary>
        /// Rounds away from zero to an even number: Even(3) = 4, Even(-3) = -4 and Even(2) = 2.
        /// </summary>
        public static double Even (double value) => 2d * (value >= 0d ? Math.Ceiling(value/2d) : Math.Floor(value/2d));
        public static double Exp (double value) => Math.Exp(value);
        public static double Fact (double number) => OrdinaryFunctionHelpers.FactImpl(number);
        /// <summary>
        /// A signif of 0 falls back to a plain floor.
        /// </summary>
        public static double Floor (double value, double signif) => signif != 0d ? Math.Floor(value / signif) * signif : Math.Floor(value);
        /// <summary>
        /// Floors toward negative infinity, so Int(-2.5) = -3.
        /// </summary>
        public static double Int (double value) => (Int32)Math.Floor(value);
        public static double Ln (double value) => Math.Log(value);
        public static double Log (double number, double @base) => Math.Log(number, @base);
        /// <summary>
        /// With one argument, the logarithm is base 10.
        /// </summary>
        public static double Log (double number) => Math.Log10(number);
        public static double Log10 (double number) => Math.Log10(number);
        /// <summary>
        /// The result takes the divisor's sign, e.g. Mod(-1, 3) gives 2, unlike C#'s % which gives
        /// -1.
        /// </summary>
        public static double Mod(double dividend, double divisor) => (dividend % divisor + divisor) % divisor;
        public static double Pi () => Math.PI;
        /// <summary>
        /// Built on Even: Odd(2) = Even(3) - 1 = 3, Odd(0) = 1 and Odd(-2) = Even(-3) + 1 = -3.
        /// </summary>
        public static double Odd (double value) => value >= 0d ? Even(value + 1) - 1 : Even(value - 1) + 1;
        public static double Radians (double value) => value * Math.PI / 180;
        public static double Rand () => OrdinaryFunctionHelpers.Rand.NextDouble();
        /// <summary>
        /// Scales so the wanted digit is the units digit, rounds, then scales back. Round(1.234, 2)
        /// gives 123.4, then 123, then 1.23, and Round(1234, -1) gives 1230. Math.Round rounds
        /// halves to even, so Round(2.5, 0) = 2.
        /// </summary>
        public static double Round (double value, double places) => Math.Round(value / Math.Pow(10, -places)) * Math.Pow(10, -places);
        public static double Sign(double value) => Math.Sign(value);
        public static double Sign(string value) => Math.Sign(double.Parse(value));
        public static double Sin (double angle) => Math.Sin(angle);
        public static double Sinh (double value) => Math.Sinh(value);
        public static double Sqrt (double value) => Math.Sqrt(value);
        public static double Tan (double angle) => Math.Tan(angle);
        public static double Tanh (double value) => Math.Tanh(value);
        /// <summary>
        /// Cuts off digits past precision without rounding, so Trunc(1.239, 2) = 1.23.
        /// </summary>
        public static double Trunc (double value, double precision) => Math.Truncate(value * Math.Pow(10, precision)) / Math.Pow(10, precision);
        public static double Trunc (double value) => Math.Truncate(value);
        #endregion

        #region Text

        /// <summary>
        /// The value is truncated to an integer and used as a UTF-16 code unit.
        /// </summary>
        public static string Char(double value) => string.Empty + (char)(Int32)value;
        /// <summary>
        /// Removes every character below a space, which means the control characters.
        /// </summary>
        public static string Clean(string text) => new string(text.Where(c => c >= ' ').ToArray());
        /// <summary>
        /// Returns the UTF-16 code of the first character; an empty string throws.
        /// </summary>
        public static double Code(string text) => text[0];
        /// <summary>
        /// Each piece's ToString is called, so a null piece throws.
        /// </summary>
        public static string Concatenate(object[] pieces) => string.Concat(pieces.Select(p => p.ToString()));
        /// <summary>
        /// The "C" format uses the current culture's currency symbol and its default number of
        /// digits.
        /// </summary>
        public static string Dollar(double value) => value.ToString("C");
        public static String Dollar(double value, double digits) => value.ToString("C" + digits.ToString());
        public static bool Exact(string text1, string text2) => string.Equals(text1, text2, StringComparison.InvariantCulture);
        /// <summary>
        /// start is 1-based and turned into a 0-based index. The result is 1-based, and 0 means not
        /// found. For example, Find("b", "abc") = 2.
        /// </summary>
        public static double Find(string findtext, string intext, double start) => intext.IndexOf(findtext, (Int32)start - 1) + 1;
        public static double Find(string findtext, string intext) => intext.IndexOf(findtext) + 1;
        /// <summary>
        /// notcomma chooses "F", with no group separators, over "N", which has them. digits is
        /// truncated to an integer.
        /// </summary>
        public static string Fixed(double num, double digits, bool notcomma) => num.ToString((notcomma ? "F" : "N") + ((Int32)digits).ToString());
        public static string Fixed(double num, double digits) => Fixed(num, digits, false);
        public static string Fixed(double num) => Fixed(num, 2, false);
        public static string Fixed(double num, bool notcomma) => Fixed(num, 2, notcomma);

        /// <summary>
        /// Truncates num_chars; a count longer than the text returns the whole text.
        /// </summary>
        public static string Left(String mytext, double num_chars)
        {
            if (num_chars < 0d)
                throw new ArgumentOutOfRangeException(nameof(num_chars), num_chars, "num_chars cannot be negative.");
            Int32 n = (Int32)num_chars;
            return n <= mytext.Length ? mytext.Substring(0, n) : mytext;
        }
        public static string Left(String mytext) => Left(mytext, 1);

        public static double Len(string value) => value.Length;
        public static string Lower(string @string) => @string.ToLower();
        /// <summary>
        /// start_num is 1-based, and the length is clamped to what remains. Mid("abcdef", 3, 10)
        /// takes Substring(2, min(10, 4)) and gives "cdef".
        /// </summary>
        public static string Mid(string text, double start_num, double num_chars) => text.Substring((Int32)(start_num - 1), Math.Min((Int32)(num_chars), text.Length - (Int32)start_num + 1));
        /// <summary>
        /// A number of zero or less gives an empty string, and fractional counts are truncated.
        /// </summary>
        public static string Rept(string text, double number) => number <= 0d ? string.Empty : text.Repeat((Int32)number);
        /// <summary>
        /// A letter is upper-cased when it comes first or follows a non-letter, and lower-cased
        /// otherwise, so "hELLO wORLD" becomes "Hello World".
        /// </summary>
        public static string Proper(string text)
        {
            Int32 l = text.Length; char[] cs = new char[l];
            for (Int32 i = 0; i < l; i++)
            {
                char c = text[i];
                cs[i] = !char.IsLetter(c) ? c : (i == 0) ? char.ToUpper(c) : char.IsLetter(text[i - 1]) ? char.ToLower(c) : char.ToUpper(c);
            }
            return new string(cs);
        }
        /// <summary>
        /// start_char is 1-based and is turned into a 0-based index for the helper.
        /// </summary>
        public static string Replace(string old_text, double start_char, double num_chars, string new_text) => OrdinaryFunctionHelpers.Replace(old_text, (Int32)start_char - 1, (Int32)num_chars, new_text);
        public static string Right(String mytext, double num_chars)
        {
            if (num_chars < 0d)
                throw new ArgumentOutOfRangeException(nameof(num_chars), num_chars, "num_chars cannot be negative.");
            Int32 n = (Int32)num_chars;
            // Takes the last n characters; a count longer than the text returns the whole text.
            return n <= mytext.Length ? mytext.Substring(mytext.Length - n, n) : mytext;
        }
        public static string Right(String mytext) => Right(mytext, 1);
        public static string Substitute(string text, string oldPiece, string newPiece) => text.Replace(oldPiece, newPiece);
        /// <summary>
        /// instance is 1-based and is turned into a 0-based occurrence number for the helper.
        /// </summary>
        public static string Substitute(string text, string oldPiece, string newPiece, double instance) => OrdinaryFunctionHelpers.SubstituteImpl(text, oldPiece, newPiece, (Int32)instance - 1);
        public static string Trim(string text) => OrdinaryFunctionHelpers.TrimImpl(text);
        public static string T(string value) => value;
        /// <summary>
        /// Only text is passed through; numbers and bools give an empty string.
        /// </summary>
        public static string T(double value) => string.Empty;
        public static string T(bool value) => string.Empty;
        /// <summary>
        /// text is used as a .NET numeric format string.
        /// </summary>
        public static string Text(double value, string text) => value.ToString(text);
        public static string Upper(string @string) => @string.ToUpper();
        /// <summary>
        /// Tries a number first, then a date returned as its OA value, both with the current
        /// culture. If neither parses, it throws InvalidOperationException.
        /// </summary>
        public static double Value(string text)
        {
            if (double.TryParse(text, out double d))
                return d;
            if (DateTime.TryParse(text, out DateTime dT))
                return dT.ToOADate();
            throw new InvalidOperationException("TODO EAT");
        }
        #endregion
    }
}
