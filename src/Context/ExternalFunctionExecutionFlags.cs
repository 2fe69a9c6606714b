using System;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// How an external function call ended.
    /// </summary>
    [Flags]
    public enum ExternalFunctionExecutionFlags
    {
        None = 0,

        /// <summary>The executor does not know the function.</summary>
        FunctionNotFound = 1,

        /// <summary>The result is a <see cref="SpecialValues.SpecialValue"/>.</summary>
        SpecialValue = 2
    }
}
