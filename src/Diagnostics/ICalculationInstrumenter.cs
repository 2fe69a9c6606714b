using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Formulas;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// Records what one recalculation does: its passes and the formulas run in each.
    /// </summary>
    public interface ICalculationInstrumenter
    {
        void Begin();

        void End();

        /// <summary>
        /// Runs the formula at the path and returns its result.
        /// </summary>
        object TraceFormula(ConfigData data, SelectionPath selectionPath, FormulaInfo formula);

        void TraceInitialChanges(ConfigData changes);

        /// <summary>
        /// Closes one recalculation pass.
        /// </summary>
        void TraceRecalculation(ConfigData changes);
    }
}
