using System.Collections.Generic;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// What a <see cref="CalculationInstrumenter"/> recorded.
    /// </summary>
    public class CalculationDiagnostics
    {
        public long ElapsedTicks { get; set; }

        /// <summary>
        /// One trace for each recalculation pass.
        /// </summary>
        public List<RecalculationTrace> CalculationStack { get; } = new List<RecalculationTrace>();
    }
}
