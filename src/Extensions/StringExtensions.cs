/*
 * Repeats a string count times by filling one char array. For example, "ab".Repeat(3) gives
 * "ababab", and a count of 0 gives an empty string.
 */
using System;

namespace Renlerio.CalcEngine.Extensions
{
    internal static class StringExtensions
    {
        public static string Repeat(this String s, Int32 count)
        {
            Int32 l = s.Length;
            Char[] chars = new Char[l * count];
            Int32 iter = 0;
            for (Int32 i = 0; i < count; i++)
                for (Int32 j = 0; j < l; j++)
                    chars[iter++] = s[j];
            return new String(chars);
        }
    }
}
