/*
 * Sorted map from function name to function info, with keys compared ordinal and ignoring case, so
 * "sum" and "SUM" are one key; copying a dictionary whose keys differ only by case throws.
 */
using System;
using System.Collections.Generic;
using Renlerio.CalcEngine.Formulas.FunctionInfo;

namespace Renlerio.CalcEngine.Formulas
{
    internal class FunctionLookup : SortedDictionary<string, FunctionInfoBase>
    {
        internal FunctionLookup()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        internal FunctionLookup(Dictionary<string, FunctionInfoBase> dictionary)
            : base(dictionary, StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
