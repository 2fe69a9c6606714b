using System;
using System.Collections.Generic;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// Property key to its context, keys ignoring case.
    /// </summary>
    public class PropertyContextLookup : Dictionary<string, PropertyContext>
    {
        public PropertyContextLookup()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
