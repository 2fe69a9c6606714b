using System.Collections.Generic;
using System.Linq;

namespace Renlerio.CalcEngine.SpecialValues
{
    /// <summary>
    /// Converts special values to and from their marker text.
    /// </summary>
    public static class SpecialValueExtensions
    {
        private static readonly Dictionary<SpecialValue, string> Markers = new Dictionary<SpecialValue, string>
        {
            { SpecialValue.Error, "#ERROR!" },
            { SpecialValue.Reference, "#REF!" },
            { SpecialValue.Name, "#NAME?" },
            { SpecialValue.DivideByZero, "#DIV/0!" },
            { SpecialValue.RecalcRequired, "#RECALC!" },
            { SpecialValue.Waiting, "#WAITING!" },
        };

        /// <summary>
        /// The marker text, e.g. "#REF!" for <see cref="SpecialValue.Reference"/>.
        /// </summary>
        public static string GetString(this SpecialValue specialValue) => Markers[specialValue];

        /// <summary>
        /// True for a special value or its marker text; null is not special.
        /// </summary>
        public static bool IsSpecial(this object value) => TryParse(value, out _);

        /// <summary>
        /// True when the value is the given special value or its marker text.
        /// </summary>
        public static bool Is(this object value, SpecialValue specialValue) =>
            TryParse(value, out var parsed) && parsed == specialValue;

        /// <summary>
        /// The special value that a special value or its marker text stands for.
        /// </summary>
        internal static bool TryParse(object value, out SpecialValue specialValue)
        {
            switch (value)
            {
                case SpecialValue special:
                    specialValue = special;
                    return true;
                case string text when Markers.ContainsValue(text):
                    specialValue = Markers.First(m => m.Value == text).Key;
                    return true;
                default:
                    specialValue = default;
                    return false;
            }
        }
    }
}
