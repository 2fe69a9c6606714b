using System;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Formulas;

namespace Renlerio.CalcEngine
{
    /// <summary>
    /// Generates a context, data and a selection path on which a parsed formula can run.
    /// </summary>
    public interface ISampleInputGenerator
    {
        /// <summary>
        /// A context (the given one, or one with inferred property types), data with a value for
        /// each reference, and a path to run the formula at.
        /// </summary>
        CalculationInputs GenerateInputs(FormulaTree formulaTree, ConfigContext context = null);

        /// <summary>
        /// A context with a property for each referenced property key, its type inferred from the name.
        /// </summary>
        ConfigContext GenerateConfigContext(FormulaTree formulaTree);

        /// <summary>
        /// Data with a value for each reference; an aggregate argument gets two selections.
        /// </summary>
        ConfigData GenerateConfigData(FormulaTree formulaTree, ConfigContext context);

        /// <summary>
        /// The path of the best reference; a formula with no references gets a fixed sample path.
        /// </summary>
        SelectionPath GenerateSelectionPath(FormulaTree formulaTree, ConfigData data = null);

        /// <summary>
        /// A random value: a number from 1 to 10 with two decimals for double and decimal, else a
        /// whole number from 1 to 9, as text for string.
        /// </summary>
        object GenerateValue(Type type);
    }
}
