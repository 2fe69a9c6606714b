// Stand-in for AgileObjects.ReadableExpressions, which no package registry here serves: only the two
// ToReadableString extensions that the engine calls, for its trace and error messages.
using System;
using System.Linq;
using System.Linq.Expressions;

namespace AgileObjects.ReadableExpressions
{
    /// <summary>
    /// Readable text for expression trees and types.
    /// </summary>
    public static class ReadableExpressionExtensions
    {
        /// <summary>
        /// The expression tree as text, e.g. "(data, path, i) => Convert((2 * 3), Object)".
        /// </summary>
        public static string ToReadableString(this Expression expression) => expression?.ToString();

        /// <summary>
        /// The type's name as C# writes it, e.g. "Optional&lt;Double&gt;" or "String[]".
        /// </summary>
        public static string ToReadableString(this Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType().ToReadableString() + "[]";
            }

            if (!type.IsGenericType)
            {
                return type.Name;
            }

            var name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(ToReadableString)) + ">";
        }
    }
}
