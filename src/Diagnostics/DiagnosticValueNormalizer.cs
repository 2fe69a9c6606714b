using System.Collections;
using System.Linq;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// Makes traced results uniform.
    /// </summary>
    internal static class DiagnosticValueNormalizer
    {
        /// <summary>
        /// A typed array or other sequence, but not text, becomes object[]; anything else stays.
        /// </summary>
        public static object Normalize(object value) =>
            value is IEnumerable sequence && !(value is string) ? sequence.Cast<object>().ToArray() : value;
    }
}
