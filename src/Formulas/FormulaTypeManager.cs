/*
 * Builds LINQ expression conversions so that formula operands end up with one type.
 * CastTypesToMatch ranks the types found in the chosen slots of an expression array with the
 * TypePriority table, then writes converted expressions back into those same slots; CastTypesTo
 * does the same for a type given by the caller. Both send each conversion through ConvertValue,
 * which uses ToString, double.Parse or ToOADate calls where a plain Convert would not do.
 * GetCPQType maps parser terminal names to string, double or bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Renlerio.CalcEngine.Diagnostics;
using Renlerio.CalcEngine.Extensions;

namespace Renlerio.CalcEngine.Formulas
{
    internal class FormulaTypeManager
    {
        #region Methods

        /// <summary>
        /// Rewrites only the listed slots, in place, since the keys that come back are the array
        /// indexes. E.g. slot 0 holding an int and slot 2 holding a decimal both become decimal,
        /// because decimal ranks 4 against int's 1.
        /// </summary>
        public static void CastTypesToMatch(Expression[] values, params int[] indexes)
        {
            if (indexes.Length == 0)
            {
                return;
            }

            foreach (var keyedValue in CastTypesToMatch(values.SubsequenceByIndex(indexes)))
            {
                values[keyedValue.Key] = keyedValue.Value;
            }
        }

        /// <summary>
        /// Unlike CastTypesToMatch, the target type is given rather than ranked; slots that already
        /// have that type are kept as they are.
        /// </summary>
        public static void CastTypesTo(Type type, Expression[] values, params int[] indexes)
        {
            if (indexes.Length == 0)
            {
                return;
            }

            foreach (var keyedValue in ConvertAll(type, values.SubsequenceByIndex(indexes)))
            {
                values[keyedValue.Key] = keyedValue.Value;
            }
        }

        /// <summary>
        /// Case order matters: a string target is tested first, so every source type, DateTime
        /// included, goes through object.ToString. Only after that are string and DateTime sources
        /// converted to double. All other pairs use Expression.Convert, which throws when the two
        /// types have no conversion.
        /// </summary>
        public static Expression ConvertValue(Expression value, Type toType)
        {
            switch ((value.Type, toType))
            {
                case var vt when vt.toType == typeof(string):
                    return ConvertToString(value);
                case var vt when vt.Type == typeof(string) && vt.toType == typeof(double):
                    return ConvertStringToDouble(value);
                case var vt when vt.Type == typeof(DateTime) && vt.toType == typeof(double):
                    return ConvertDateTimeToDouble(value);
                default:
                    return Expression.Convert(value, toType);
            }
        }

        public static Expression ConvertTo<T>(Expression expression)
        {
            return Expression.Convert(expression, typeof(T));
        }

        /// <summary>
        /// Emits Enumerable.Cast&lt;object&gt; followed by ToArray, so any typed sequence becomes
        /// an object[] expression, with value types boxed.
        /// </summary>
        public static Expression EnumerableToObjectArray(Expression typedEnumerable)
        {
            var objEnumerable = Expression.Call(typeof(Enumerable), nameof(Enumerable.Cast), new[] {typeof(object)},
                typedEnumerable);

            return Expression.Call(typeof(Enumerable), nameof(Enumerable.ToArray), new[] {typeof(object)},
                objEnumerable);
        }

        /// <summary>
        /// Known terminals decide the type without looking at the value. For any other terminal the
        /// runtime value is checked: every numeric CLR type maps to double, and anything else is
        /// rejected.
        /// </summary>
        public static Type GetCPQType(object value, string terminalName)
        {
            switch (terminalName)
            {
                case "TextToken":
                    return typeof(string);
                case "NumberToken":
                    return typeof(double);
                case "BoolToken":
                    return typeof(bool);
                default:
                {
                    Spew.WriteLine(() =>
                        $"?? GetCPQType unexpected {nameof(terminalName)} ({terminalName}) for value:  ({value?.GetType().Name ?? "object"}) {value}  --  falling back to value-type detection");
                    switch (value)
                    {
                        case string _: return typeof(string);
                        case bool _: return typeof(bool);
                    }

                    if (IsNumeric(value))
                    {
                        return typeof(double);
                    }

                    throw new ArgumentException($"{nameof(value)} is not a valid CPQ type: {value.GetType()}.",
                        nameof(value));
                }
            }
        }

        public static bool IsNumeric(object value)
        {
            if (value is sbyte
                || value is byte
                || value is short
                || value is ushort
                || value is int
                || value is uint
                || value is long
                || value is ulong
                || value is float
                || value is double
                || value is decimal)
            {
                return true;
            }

            return false;
        }

        private static IEnumerable<KeyValuePair<TKey, Expression>>
            CastTypesToMatch<TKey>(IEnumerable<KeyValuePair<TKey, Expression>> keyedValues)
        {
            var maxType = GetHighestType(keyedValues.Select(v => v.Value));
            return ConvertAll(maxType, keyedValues);
        }

        /// <summary>
        /// Ties keep the first type met. Types missing from TypePriority rank 0, so they win only
        /// while nothing listed has been seen; e.g. bool then int gives int, and bool then DateTime
        /// gives bool. An empty sequence yields null.
        /// </summary>
        private static Type GetHighestType(IEnumerable<Expression> values)
        {
            Type maxType = null;
            var maxPriority = 0;

            foreach (var value in values)
            {
                var priority = GetTypePriority(value.Type);

                if (maxType != null && priority <= maxPriority)
                {
                    continue;
                }

                maxType = value.Type;
                maxPriority = priority;
            }

            return maxType;
        }

        private static IEnumerable<KeyValuePair<TKey, Expression>> ConvertAll<TKey>(Type toType,
            IEnumerable<KeyValuePair<TKey, Expression>> keyedValues)
        {
            foreach (var keyedValue in keyedValues)
            {
                var key = keyedValue.Key;
                var value = keyedValue.Value;

                if (value.Type == toType)
                {
                    yield return keyedValue;
                }
                else
                {
                    yield return new KeyValuePair<TKey, Expression>(key, ConvertValue(value, toType));
                }
            }
        }

        /// <summary>
        /// Ranks used by GetHighestType, where the higher rank wins. String at 6 beats every
        /// number, so mixing text with a number turns the number into text.
        /// </summary>
        private static readonly Dictionary<Type, int> TypePriority = new Dictionary<Type, int>
        {
            {typeof(int), 1},
            {typeof(float), 2},
            {typeof(long), 3},
            {typeof(decimal), 4},
            {typeof(double), 5},
            {typeof(string), 6},
        };

        private static Expression ConvertToString(Expression value)
        {
            var method = typeof(object).GetMethod(nameof(ToString));
            return Expression.Call(value, method ?? throw new InvalidOperationException());
        }

        private static Expression ConvertStringToDouble(Expression value)
        {
            // double.Parse resolves to its single-string overload; the built expression throws at
            // run time when the text is not a number.
            return Expression.Call(typeof(double), nameof(double.Parse), Array.Empty<Type>(), value);
        }

        private static Expression ConvertDateTimeToDouble(Expression value)
        {
            // ToOADate gives the OLE Automation date: whole days plus a fraction for the time of
            // day.
            var method = typeof(DateTime).GetMethod(nameof(DateTime.ToOADate));
            return Expression.Call(value, method ?? throw new InvalidOperationException());
        }

        private static int GetTypePriority(Type type)
        {
            return TypePriority.TryGetValue(type, out var priority) ? priority : 0;
        }

        #endregion // private methods
    }
}
