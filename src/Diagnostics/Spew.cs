using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// Writes the engine's trace lines to <see cref="Trace"/>.
    /// </summary>
    internal static class Spew
    {
        public static void WriteLine(Func<string> message) => Trace.WriteLine(message());

        public static void WriteLine(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                Trace.WriteLine(line);
            }
        }
    }
}
