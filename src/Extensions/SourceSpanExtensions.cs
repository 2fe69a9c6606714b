/*
 * Turns an Irony source span into a (start position, length) tuple.
 */
using Irony.Parsing;
using System;

namespace Renlerio.CalcEngine.Extensions
{
    internal static class SourceSpanExtensions
    {
        public static (Int32 startIndex, Int32 length) ToTuple (this SourceSpan sourceSpan) =>
            (sourceSpan.Location.Position, sourceSpan.Length);
    }
}
