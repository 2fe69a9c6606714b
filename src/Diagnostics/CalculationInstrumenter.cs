/*
 * Records the results and timings of a calculation run. Begin and End time the whole run.
 * TraceFormula runs each formula, returns its result and adds a FormulaTrace to a pending batch.
 * TraceRecalculation closes that batch into a RecalculationTrace on Diagnostics.CalculationStack
 * and starts a new one. Each batch is stored with the changes from the previous TraceRecalculation
 * call, or from TraceInitialChanges before the first one, so TraceInitialChanges should come
 * first.
 */
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Formulas;
using System.Diagnostics;
using System.Collections.Generic;

namespace Renlerio.CalcEngine.Diagnostics
{
    public class CalculationInstrumenter : ICalculationInstrumenter
    {
        public CalculationInstrumenter ()
        {
            Diagnostics = new CalculationDiagnostics();
            _formulaStack = new List<FormulaTrace>();
            _elapsedTicks = 0;
        }

        #region Public API

        public CalculationDiagnostics Diagnostics { get; }

        public void Begin()
        {
            _calculationsStopwatch = Stopwatch.StartNew();
        }
        public void End()
        {
            // Calling End without Begin leaves Diagnostics.ElapsedTicks unchanged.
            if (_calculationsStopwatch != null)
            {
                _calculationsStopwatch.Stop();
                Diagnostics.ElapsedTicks = _calculationsStopwatch.ElapsedTicks;
            }
        }
        public object TraceFormula(ConfigData data, SelectionPath selectionPath, FormulaInfo formula)
        {
            FormulaTrace formulaTrace = new FormulaTrace
            {
                SelectionPath = selectionPath,
                FormulaKey = formula.Key
            };
            if (formula.IsDebug)
            {
                IFormulaInstrumenter formulaInstrumenter = new FormulaInstrumenter();
                // Debug formulas get their own instrumenter so they build a diagnostic tree. Their
                // time is taken from that tree's root node, or 0 if the formula traced nothing.
                object result = formula.Method.Invoke(data, selectionPath, formulaInstrumenter);
                formulaTrace.Result = result;
                formulaTrace.ElapsedTicks = formulaInstrumenter.DiagnosticTree.Root?.ElapsedTicks ?? 0;
                formulaTrace.DiagnosticTree = formulaInstrumenter.DiagnosticTree;
            }
            else
            {
                Stopwatch sw = Stopwatch.StartNew();
                // Non-debug formulas get a null instrumenter and are timed from outside by a
                // stopwatch.
                formulaTrace.Result = formula.Method.Invoke(data, selectionPath, null);
                sw.Stop();
                formulaTrace.ElapsedTicks = sw.ElapsedTicks;
            }

            _formulaStack.Add(formulaTrace);
            _elapsedTicks += formulaTrace.ElapsedTicks;

            return formulaTrace.Result;
        }
        public void TraceInitialChanges(ConfigData changes)
        {
            _changes = changes;
        }
        /// <summary>
        /// The changes passed here are not stored in this trace. They are kept for the next call,
        /// while this trace takes the changes held from before.
        /// </summary>
        public void TraceRecalculation(ConfigData changes)
        {
            RecalculationTrace recalculationTrace = new RecalculationTrace
            {
                Changes = _changes,
                FormulaStack = _formulaStack,
                ElapsedTicks = _elapsedTicks
            };
            // A new list is created instead of clearing the old one, because the trace just built
            // now holds the old list.
            _formulaStack = new List<FormulaTrace>();
            _elapsedTicks = 0;

            // For next iteration, new changes become old changes
            _changes = changes;
            Diagnostics.CalculationStack.Add(recalculationTrace);
        }

        #endregion

        #region Private Fields

        private Stopwatch _calculationsStopwatch;
        private List<FormulaTrace> _formulaStack;
        private long _elapsedTicks;
        private ConfigData _changes;

        #endregion
    }
}
