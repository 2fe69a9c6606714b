using System;
using System.Collections.Generic;

namespace Renlerio.CalcEngine
{
    /// <summary>
    /// Compares selection paths by their text, ignoring case.
    /// </summary>
    public class SelectionPathComparer : IEqualityComparer<SelectionPath>
    {
        public bool Equals(SelectionPath x, SelectionPath y) =>
            string.Equals(x?.ToString(), y?.ToString(), StringComparison.OrdinalIgnoreCase);

        public int GetHashCode(SelectionPath obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ToString());
    }
}
