/*
 * LEFT and RIGHT style helpers that take the first or last characterCount characters through
 * Substring. Substring throws when the count exceeds the string's length.
 */
namespace Renlerio.CalcEngine.Formulas.Helpers
{
    public static class StringExtended
    {
        public static string Left(string value, int characterCount = 1) => value.Substring(0, characterCount);
        public static string Right(string value, int characterCount = 1) => value.Substring(value.Length - characterCount, characterCount);
    }
}
