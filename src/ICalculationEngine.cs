/*
 * Declares the engine's lifecycle and operations. Initialize takes a context and an optional
 * formula loader, and InitializeFormulas runs that loader. The other members recalculate, merge
 * changes, trace dependencies between paths, formulas and bound properties, and convert values to
 * property types.
 */
using System;
using System.Collections.Generic;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Diagnostics;

namespace Renlerio.CalcEngine
{
    /// <summary>
    /// Compiles a context's formulas and recalculates the properties they are bound to.
    /// </summary>
    public interface ICalculationEngine
    {
        ConfigContext Context { get; }

        /// <summary>
        /// The keys of the formulas that did not compile.
        /// </summary>
        IEnumerable<string> CompilationFailures { get; }

        bool IsInitialized { get; }

        /// <summary>
        /// The loader is a factory, so formulas can arrive later than the context; the tests show
        /// it runs on InitializeFormulas, not here.
        /// </summary>
        bool Initialize(ConfigContext context, Func<FormulaRecordLookup> lazyLoadFormulas = null);

        bool InitializeFormulas();

        IEnumerable<string> GetFormulasReferencingProperties(IEnumerable<PropertyReference> propertyReferences);

        IEnumerable<PropertyBinding> GetPropertiesSourcedByFormulas(IEnumerable<string> formulaIds);

        ConfigData RecalculateAll(ConfigData data, ICalculationInstrumenter instrumenter = null);

        ConfigData ApplyChanges(ConfigData data, ConfigData changes, ICalculationInstrumenter instrumenter = null);

        List<SelectionPath> GetAffectedSelectionPaths(ConfigData data, SelectionPath changedPath);

        List<SelectionPath> GetAffectedSelectionPaths(ConfigData data, IEnumerable<SelectionPath> changedPaths);

        void ConvertTypes(ConfigData data);

        object ConvertType(string propertyKey, object value);

        object ConvertType(PropertyContext propertyContext, object value);
    }
}
