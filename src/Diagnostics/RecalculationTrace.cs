using System.Collections.Generic;
using Renlerio.CalcEngine.Data;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// One recalculation pass: the changes it started from and the formulas it ran.
    /// </summary>
    public class RecalculationTrace
    {
        public ConfigData Changes { get; set; }

        public List<FormulaTrace> FormulaStack { get; set; }

        public long ElapsedTicks { get; set; }
    }
}
