/*
 * A no-op formula instrumenter. Trace runs the given block and returns its result without
 * recording anything, and DiagnosticTree always returns one shared tree built with its
 * parameterless constructor. The constructor is private, so callers use the single Instance.
 */
using System;
using Renlerio.CalcEngine.Data;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// Represents an instrumenter that does nothing.
    /// </summary>
    public class NullFormulaInstumenter : IFormulaInstrumenter
    {
        private static readonly DiagnosticFormulaTree InternalDiagnosticTree = new DiagnosticFormulaTree();

        public static NullFormulaInstumenter Instance { get; } = new NullFormulaInstumenter();

        private NullFormulaInstumenter()
        {
        }

        /// <inheritdoc />
        public DiagnosticFormulaTree DiagnosticTree => InternalDiagnosticTree;

        /// <inheritdoc />
        public T Trace<T>(ConfigData data, string token, int treeLevel, Func<T> block) => block();
    }
}
