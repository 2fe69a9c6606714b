/*
 * Yields every function description the engine lists, with the ordinary functions first and then
 * the metadata ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo
{
    internal static class FunctionInfoHelper
    {
        internal static IEnumerable<FunctionInfoBase> EnumFunctions()
        {
            return OrdinaryFunctionInfoHelper.EnumFunctions()
                .Concat(MetadataFunctionInfoHelper.EnumFunctions());
        }
    }
}
