using System;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// How an external token evaluation ended.
    /// </summary>
    [Flags]
    public enum ExternalTokenEvaluationFlags
    {
        None = 0,

        /// <summary>The token is not valid.</summary>
        InvalidToken = 1
    }
}
