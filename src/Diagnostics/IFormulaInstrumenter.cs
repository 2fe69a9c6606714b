using System;
using Renlerio.CalcEngine.Data;

namespace Renlerio.CalcEngine.Diagnostics
{
    /// <summary>
    /// Handed to a compiled formula: a debug formula runs each node through <see cref="Trace{T}"/>.
    /// </summary>
    public interface IFormulaInstrumenter
    {
        DiagnosticFormulaTree DiagnosticTree { get; }

        /// <summary>
        /// Runs the node's block and returns its result.
        /// </summary>
        T Trace<T>(ConfigData data, string token, int treeLevel, Func<T> block);
    }
}
