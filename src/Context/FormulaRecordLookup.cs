using System;
using System.Collections.Generic;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// Formula key to formula, keys ignoring case.
    /// </summary>
    public class FormulaRecordLookup : Dictionary<string, FormulaRecord>
    {
        public FormulaRecordLookup()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
