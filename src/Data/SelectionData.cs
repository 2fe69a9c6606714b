using System;
using System.Collections.Generic;

namespace Renlerio.CalcEngine.Data
{
    /// <summary>
    /// The properties of one selection: property key to value, keys ignoring case.
    /// </summary>
    public class SelectionData : Dictionary<string, object>
    {
        public SelectionData()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
