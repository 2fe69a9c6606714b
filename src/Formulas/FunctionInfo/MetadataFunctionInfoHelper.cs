/*
 * The iterator yields nothing, so this list adds no metadata function descriptions.
 */
using System.Collections.Generic;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo
{
    internal static class MetadataFunctionInfoHelper
    {
        internal static IEnumerable<FunctionInfoBase> EnumFunctions()
        {
            yield break;
        }
    }
}
