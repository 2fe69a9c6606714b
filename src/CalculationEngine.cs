/*
 * Compiles a context's formulas, indexes which formulas depend on which property references, and
 * recalculates configuration data when values change. Initialize stores the context and either
 * loads and compiles formulas at once or leaves that to a later InitializeFormulas call through a
 * loader delegate. ApplyChanges converts and merges incoming values, then RecalculateUntilStable
 * repeatedly turns changed paths into formula runs through the dependency index, executes them,
 * and feeds the paths whose values changed into the next pass. Every changed result is collected
 * in a delta ConfigData that is returned, while the passed data is updated in place. Selections
 * deleted by the merge are removed from data only after recalculation ends.
 */
namespace Renlerio.CalcEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Renlerio.CalcEngine;
    using Renlerio.CalcEngine.Data;
    using Renlerio.CalcEngine.Formulas;
    using Renlerio.CalcEngine.Context;
    using Renlerio.CalcEngine.Exceptions;
    using Renlerio.CalcEngine.SpecialValues;
    using Renlerio.CalcEngine.Extensions;
    using Renlerio.CalcEngine.Diagnostics;
    using Renlerio.Core.Exceptions;

    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;

    using Options;

    /// <summary>
    /// Holds the compiled state for one context at a time; switching to a different context object
    /// clears the formula state so it is rebuilt from that context.
    /// </summary>
    public class CalculationEngine : ICalculationEngine
    {
        private readonly IFormulaCompiler _formulaCompiler;
        private readonly IOptions<CalculationEngineOptions> _options;
        private readonly ILogger<CalculationEngine> _logger;

        /// <summary>
        /// Guards only the body of InitializeFormulas, so two callers can never load and compile
        /// the same context's formulas at the same time.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Maps each bound property reference text to the ID of the formula bound to it. It is
        /// built with Dictionary.Add, so two formulas binding the same property text throw and
        /// abort initialization. It is only read by CheckBoundFormula to log warnings.
        /// </summary>
        private IDictionary<string, string> _formulaIdPerCatPropDic;
        /// <summary>
        /// Formulas whose compile succeeded; only these are indexed for dependencies and looked up
        /// by GetFormulaBoundToProperty.
        /// </summary>
        private List<FormulaInfo> _formulaInfos;
        /// <summary>
        /// Formulas whose compile threw, kept with empty property references so they are reported
        /// but never scheduled.
        /// </summary>
        private List<FormulaInfo> _formulaInfosNotCompiled;
        /// <summary>
        /// Maps property reference text, in either relative or absolute form, to every compiled
        /// formula that reads it. The keys use the default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, List<FormulaInfo>> _formulasDependentOnProperties;

        private bool _isContextInitialized;
        /// <summary>
        /// Volatile so the unlocked first check in InitializeFormulas sees a true written by
        /// another thread inside the lock.
        /// </summary>
        private volatile bool _areFormulasInitialized;

        /// <summary>
        /// Source of the formula lookup used by InitializeFormulas; Initialize replaces it on every
        /// call, even when it then returns false.
        /// </summary>
        private Func<FormulaRecordLookup> _loadFormulas;

        public CalculationEngine(
            IFormulaCompiler formulaCompiler,
            IOptions<CalculationEngineOptions> options,
            ILogger<CalculationEngine> logger)
        {
            _logger = logger;

            _formulaCompiler = formulaCompiler;
            _options = options;

            _isContextInitialized = false;
            _areFormulasInitialized = false;
        }

        public ConfigContext Context { get; private set; }

        /// <summary>
        /// Keys of formulas whose compile threw, evaluated lazily over the current not-compiled
        /// list.
        /// </summary>
        public IEnumerable<string> CompilationFailures =>
            _formulaInfosNotCompiled.Select(f => f.Key);

        /// <summary>
        /// Ready only when a context is set and its formulas are loaded; a lazily initialized
        /// context reports false until InitializeFormulas runs.
        /// </summary>
        public bool IsInitialized =>
            _isContextInitialized && _areFormulasInitialized;

        /// <summary>
        /// Yields one resolved path per property reference of the formula, in the same order, with
        /// duplicates kept.
        /// </summary>
        public static List<SelectionPath> ResolveSelectionPathsForFormula(ConfigData data, SelectionPath contextPath, FormulaInfo formulaInfo)
        {
            return formulaInfo.PropertyReferences.Select(p => data.ResolvePath(contextPath, p)).ToList();
        }

        /// <summary>
        /// Initializes the calculation engine with a specified context. The context consists of formulas and 
        /// special data handlers. 
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="lazyLoadFormulas">
        /// If not null, indicates that formulas for the given context should not be initialized or loaded at the current time,
        /// and should instead be initialized on demand with a call to InitializeFormulas.
        /// </param>
        /// <returns>
        /// A value indicating whether the context is different than the current context. If false, the calculation engine
        /// was already initialized with the specified context by a previous call.
        /// </returns>
        public bool Initialize(ConfigContext context, Func<FormulaRecordLookup> lazyLoadFormulas = null)
        {
            Spew.WriteLine(() => "## CalculationEngine.Initialize - called");
            // The loader is stored before the early-return check, so a repeat call with the same
            // context still swaps the delegate that a pending lazy InitializeFormulas will use.
            _loadFormulas = lazyLoadFormulas;

            Spew.WriteLine(() => $"## CalculationEngine.Initialize - _isContextInitialized={_isContextInitialized}, (context == Context)={ReferenceEquals(context, Context)}");
            // Contexts are compared by reference, so an equal but distinct context object causes
            // initialization to run again.
            if (_isContextInitialized && ReferenceEquals(context, Context))
            {
                Spew.WriteLine(() => "## CalculationEngine.Initialize - returning: false");
                return false;
            }

            // The new context invalidates any formulas compiled for the old one, so the formula
            // flag is reset before deciding whether to load now.
            Context = context;
            _areFormulasInitialized = false;

            if (lazyLoadFormulas == null)
            {
                Spew.WriteLine(() => "## CalculationEngine.Initialize - not lazy loading; initializing now");
                // The eager loader reads Context.Formulas when it is called; InitializeFormulas
                // then assigns that same lookup back to Context.Formulas.
                _loadFormulas = () => Context.Formulas;
                InitializeFormulas();
            }
            else
            {
                Spew.WriteLine(() => "## CalculationEngine.Initialize - lazy loading; not initializing now");
            }

            // Set after the eager load, so if InitializeFormulas throws, this flag keeps its
            // previous value.
            _isContextInitialized = true;
            Spew.WriteLine(() => "## CalculationEngine.Initialize - returning: true");
            return true;
        }

        public bool InitializeFormulas()
        {
            Spew.WriteLine(() => "## InitializeFormulas - called");
            Spew.WriteLine(() => $"## InitializeFormulas - _areFormulasInitialized={_areFormulasInitialized}");
            // Double-checked locking: this unlocked test skips the lock once formulas are ready,
            // and the test inside the lock stops a second thread that waited on it from
            // rebuilding.
            if (_areFormulasInitialized)
            {
                Spew.WriteLine(() => "## InitializeFormulas - returning false");
                return false;
            }

            lock (_lockObject)
            {
                Spew.WriteLine(() => $"## InitializeFormulas - (in lock block) _areFormulasInitialized={_areFormulasInitialized}");
                if (_areFormulasInitialized)
                {
                    Spew.WriteLine(() => "## InitializeFormulas - (in lock block) returning false");
                    return false;
                }

                Spew.WriteLine(() => "## InitializeFormulas - _loadFormulas()...");
                // A null lookup is rejected with an exception; the flag stays false, so a later
                // call tries the loader again.
                var loadedFormulas = _loadFormulas();
                if (loadedFormulas == null)
                {
                    throw new NullReferenceException("Cannot initialize formulas - loaded formula collection is null.");
                }

                Spew.WriteLine(() => "## InitializeFormulas - _loadFormulas() returned:  {" + string.Join(", ", loadedFormulas.Keys) + "}");

                // Built from the loaded lookup before it is stored on the context; a property
                // bound by two formulas makes this throw, and nothing else has been replaced yet.
                _formulaIdPerCatPropDic = GetFormulasPerCatProp(loadedFormulas);
                Spew.WriteLine(() => "## _formulaIdPerCatPropDic:  [legend: prop-ref -> source formula ID for this property]" +
                    string.Concat(
                        _formulaIdPerCatPropDic.Select(
                            kvp => "\r\n##   " + kvp.Key + " -> " + kvp.Value)));

                // From here on Context.Formulas is the lookup that GetPropertiesSourcedByFormulas,
                // ListBoundPropertyFormulaRuns and GetFormulaBoundToProperty search. The next
                // statement compiles every entry and splits the results on IsCompiled into the
                // compiled and not-compiled lists. A compile failure does not stop the other
                // formulas.
                Context.Formulas = loadedFormulas;

                (_formulaInfos, _formulaInfosNotCompiled) = Context.Formulas
                    .Select(CompileFormula)
                    .SplitToLists(f => f.IsCompiled);

                // Only compiled formulas are indexed, so a formula that failed to compile never
                // runs from a dependency.
                _formulasDependentOnProperties =
                    BuildFormulasDependentOnProperties(_formulaInfos);

                Spew.WriteLine(() => "## _formulasDependentOnProperties:  [legend: prop-ref -> formulas that reference this property]" +
                    string.Concat(
                        _formulasDependentOnProperties.Select(
                            kvp => "\r\n##   " + kvp.Key + " -> " + string.Join(", ",
                                kvp.Value.Select(
                                    v => v.Key + (v.IsForRuleFlag ? "[RuleFlag]" : string.Empty))))));

                // The flag is set only once everything is built, so a load or compile that throws
                // is retried on the next call, and no caller sees the structures half built.
                _areFormulasInitialized = true;
            }

            // The summary is logged outside the lock and only by the call that did the
            // initialization; calls that return false log nothing.
            Spew.WriteLine(GetInitializationSummaryLines());

            return true;
        }

        /// <summary>
        /// Determines which formulas reference properties.
        /// </summary>
        /// <param name="propertyReferences">
        /// A list of property references whose formula IDs are returned
        /// if the formula references any one of the specified properties.
        /// </param>
        /// <returns>
        /// All formula IDs that reference any one of the specified properties.
        /// </returns>
        public IEnumerable<string> GetFormulasReferencingProperties(IEnumerable<PropertyReference> propertyReferences)
        {
            // Distinct because we want a unique list of formula IDs even
            // if a given formula references multiple properties in our list.
            return _formulasDependentOnProperties
                .Join(propertyReferences, formulaDependency => formulaDependency.Key, propertyReference => propertyReference.ToString(), (formulaDependency, propertyReference) => formulaDependency.Value)
                .SelectMany(formulas => formulas, (formulas, formula) => formula.Key)
                .Distinct(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Creates a list of all property bindings of a set of formulas. 
        /// </summary>
        /// <param name="formulaIds">
        /// The formula ID's from which the sourced property bindings are obtained.
        /// </param>
        /// <returns>
        /// A list of property bindings that were obtained from the specified set of formula IDs.
        /// </returns>
        public IEnumerable<PropertyBinding> GetPropertiesSourcedByFormulas(IEnumerable<string> formulaIds)
        {
            // Flattens each formula into (ID, binding) pairs and joins them on formula ID with the
            // default case-sensitive string comparer. An ID whose casing differs matches nothing,
            // and an ID listed twice yields its bindings twice.
            return Context.Formulas
                .SelectMany(kvp => kvp.Value.BoundProperties, (kvp, binding) => (formulaId: kvp.Key, formula: kvp.Value, binding))
                .Join(formulaIds, info => info.formulaId, formulaId => formulaId, (info, formulaId) => info.binding);
        }

        /// <summary>
        /// Recalculate all valid selection paths returning the complete result set.
        /// </summary>
        /// <param name="data">
        /// The configuration data.
        /// </param>
        /// <returns>
        /// The complete result set after the recalculation.
        /// </returns>
        public ConfigData RecalculateAll(ConfigData data, ICalculationInstrumenter instrumenter = null)
        {
            // Collects only values that changed during this recalculation; the data argument
            // itself is also updated in place.
            var recalculationDelta = new ConfigData(ignoreValueCase: true);

            List<SelectionPath> paths;
            if (instrumenter != null)
            {
                instrumenter.Begin();
                // Every selection path counts as changed, so every formula that depends on any
                // existing value is scheduled in the first pass. The instrumenter is given the
                // whole data as its initial changes.
                paths = data.GetAllSelectionPaths();
                instrumenter.TraceInitialChanges(data);
            }
            else paths = data.GetAllSelectionPaths();

            RecalculateUntilStable(data, instrumenter, paths, recalculationDelta);

            if (instrumenter != null)
            {
                instrumenter.End();
            }

            // Callers get only the differences; the full recalculated state is in data.
            return recalculationDelta;
        }


        /// <summary>
        /// Merges a set of changes to an existing result data structure, causing
        /// the affected data to be recalculated.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="changes">
        /// The changes.
        /// </param>
        /// <returns>
        /// The new, updated result after the last merge start.
        /// </returns>
        public ConfigData ApplyChanges(ConfigData data, ConfigData changes, ICalculationInstrumenter instrumenter = null)
        {
            // Throws unless both a context and its formulas are initialized.
            AssertInitialized();

            var recalculationDelta = new ConfigData(ignoreValueCase: true);

            // Conversion rewrites the values inside changes in place, using each property's type
            // from the context.
            ConvertTypes(changes); // *** must do this _before_ data.Merge ***

            List<SelectionPath> paths;
            List<SelectionPath> deletedSelections;
            if (instrumenter != null)
            {
                instrumenter.Begin();
                var differences = new ConfigData(ignoreValueCase: true);
                // Merge returns the paths to recalculate and, through the out argument, the
                // selections to delete. With an instrumenter a separate differences set is also
                // filled and traced as the initial changes.
                paths = data.Merge(changes, out deletedSelections, recalculationDelta, differences);
                instrumenter.TraceInitialChanges(differences);
            }
            else paths = data.Merge(changes, out deletedSelections, recalculationDelta);

            if (deletedSelections.Count > 0) {
                // Deleted selections are only logged here; they stay in data through the
                // recalculation below.
                Spew.WriteLine(() => $"## Finished merge. {deletedSelections.Count} Selections to delete: {StrList(deletedSelections)}");
            }
            else {
                Spew.WriteLine(() => $"## Finished merge.");
            }

            Spew.WriteLine(() => $"## Starting recalculate...");

            Spew.WriteLine(() => "changes:\r\n" + changes.ToDebugString());
            // Rest of recalculate logic.
            RecalculateUntilStable(data, instrumenter, paths, recalculationDelta);

            Spew.WriteLine(() => $"## Finished recalculate.");

            // Do this *after* everything else because the engine needs this data to calculate properly
            foreach (var deletedSelection in deletedSelections.OrderByDescending(s => s.CategoryKey).ThenByDescending(s => s.SelectionKey))
            {
                // Deletions go in descending category-then-selection key order, so the order of
                // removals does not depend on the order Merge reported them in.
                var categoryId = deletedSelection.CategoryKey;
                var category = data[categoryId];
                // The result of Remove is only logged; a selection that is already gone does not
                // stop the loop.
                var selectionWasRemoved = category.Remove(deletedSelection.SelectionKey);
                Spew.WriteLine(() => $"** (Delayed) Deleted selection {deletedSelection}? {selectionWasRemoved}  ({category.Count} remain)");

                // A category left with no selections is removed from data as well.
                if (!category.Any())
                {
                    var categoryWasRemoved = data.Remove(categoryId);
                    Spew.WriteLine(() => $"** (Delayed) Deleted category {categoryId}? {categoryWasRemoved}  ({data.Count} remain)");
                }
            }

            if (instrumenter != null)
            {
                instrumenter.End();
            }

            // Like RecalculateAll, this returns the delta rather than data.
            return recalculationDelta;
        }

        public List<SelectionPath> GetAffectedSelectionPaths(ConfigData data, SelectionPath changedPath)
        {
            AssertInitialized();

            // A path can be reached through several formulas, so paths are deduplicated by their
            // text form, keeping the first occurrence.
            return PrioritizeFormulaRuns(data, changedPath).Select(r => r.SelectionPath).DistinctBy(s => s.ToString()).ToList();
        }

        public List<SelectionPath> GetAffectedSelectionPaths(ConfigData data, IEnumerable<SelectionPath> changedPaths)
        {
            AssertInitialized();

            // Same as the single-path overload, but the runs of all changed paths are merged
            // before paths are deduplicated.
            return PrioritizeFormulaRuns(data, changedPaths).Select(r => r.SelectionPath).DistinctBy(s => s.ToString()).ToList();
        }

        /// <summary>
        /// Converts all values in a structure of name/value pairs to the
        /// corresponding property's data type.
        /// </summary>
        public void ConvertTypes(ConfigData data)
        {
            // Groups every (property key, selection) pair across all categories and selections by
            // property key, so each PropertyContext is looked up once per key. GroupBy buffers all
            // pairs before yielding its first group, so the value writes below happen after the
            // selections' keys have been read.
            foreach (var x in
                from v in data.Values
                from s in v.Values
                from p in s.Keys
                group new { PropertyKey = p, Selection = s }
                by p)
            {
                PropertyContext propertyContext;
                // Properties unknown to the context keep their values unconverted.
                if (!Context.Properties.TryGetValue(x.Key, out propertyContext)) continue;

                foreach (var o in x)
                {
                    // The converted value replaces the original in the same selection, so the
                    // caller's ConfigData is changed in place.
                    o.Selection[o.PropertyKey] = ConvertType(propertyContext, o.Selection[o.PropertyKey]);
                }
            }
        }

        /// <summary>
        /// Returns the value unchanged when the key has no PropertyContext.
        /// </summary>
        public object ConvertType(string propertyKey, object value)
        {
            var result = value;
            PropertyContext propertyContext;
            if (Context.Properties.TryGetValue(propertyKey, out propertyContext))
            {
                result = ConvertType(propertyContext, value);
            }

            return result;
        }

        /// <summary>
        /// Special values pass through untouched. A non-blank string for a DateTime property is
        /// parsed and converted to UTC. Any other IConvertible goes through Convert.ChangeType, and
        /// everything else is returned as is. A blank string for a DateTime property is not parsed
        /// here; it reaches Convert.ChangeType, which throws FormatException for it.
        /// </summary>
        public object ConvertType(PropertyContext propertyContext, object value)
        {
            object result;
            if (value.IsSpecial())
            {
                result = value;
            }
            else if (propertyContext.Type == typeof(DateTime) &&
                   value is string text &&
                    !string.IsNullOrWhiteSpace(text))
            {
                // DateTime.Parse uses the current culture, and ToUniversalTime treats a parsed
                // value with unspecified kind as local time.
                result = DateTime.Parse(text).ToUniversalTime();
            }
            else if (value is IConvertible)
            {
                // For example, the string "42" for an int property becomes the int 42; text that
                // cannot be converted throws FormatException or InvalidCastException out to the
                // caller.
                result = Convert.ChangeType(value, propertyContext.Type);
            }
            else result = value;

            return result;
        }

        /// <summary>
        /// Inverts formula-to-references into reference-to-formulas. For example, F1 reading refs a
        /// and b and F2 reading a gives {a: [F1, F2], b: [F1]}. A formula listing the same
        /// reference twice appears twice in that reference's list.
        /// </summary>
        private static Dictionary<string, List<FormulaInfo>> BuildFormulasDependentOnProperties(IEnumerable<FormulaInfo> formulas)
        {
            return formulas
                .SelectMany(f => f.PropertyReferences.Select(p => new { PropertyReferenceKey = p.ToString(), Formula = f }))
                .GroupBy(x => x.PropertyReferenceKey)
                .ToDictionary(x => x.Key, x => x.Select(p => p.Formula).ToList());
        }

        /// <summary>
        /// A relative reference only affects bindings in the changed path's own category, compared
        /// case-insensitively. An absolute reference affects every binding of the formula.
        /// </summary>
        private static IEnumerable<PropertyBinding> GetAffectedBoundProperties(SelectionPath changedPath, FormulaRecord formulaRecord, bool isRelative)
        {
            // Get all properties if the property is absolute (not relative to selection paths).

            if (!isRelative)
            {
                return formulaRecord.BoundProperties;
            }
            
            // Get only those properties in the same category as the one that changed.
            return formulaRecord.BoundProperties
                .Where(p => string.Equals(p.PropRef.CategoryKey, changedPath.CategoryKey, StringComparison.OrdinalIgnoreCase));
        }

        private static List<SelectionPath> GetExpandedSelectionPaths(ConfigData data, SelectionPath changedPath, PropertyReference boundProperty)
        {
            // Builds the target path for the bound property from the changed path; a path that
            // names a specific selection yields exactly one run.
            var path = changedPath.For(boundProperty);
            
            if (!path.IsSelectionless)
            {
                return new List<SelectionPath> { path };
            }

            // A path with no specific selection is expanded by the data into concrete selection
            // paths, one formula run each.
            return data.ExpandSelectionPaths(path);
        }

        /// <summary>
        /// Treats two runs as equal when their selection paths match, whatever their formulas are.
        /// It is used with Except so an explicit recalculation is dropped when a dependency run
        /// already targets the same path.
        /// </summary>
        class FormulaRunComparerBySelectionPath : IEqualityComparer<FormulaRun>
        {
            readonly SelectionPathComparer _selectionPathComparer = new SelectionPathComparer();

            public bool Equals(FormulaRun x, FormulaRun y)
            {
                return x != null && y != null && _selectionPathComparer.Equals(x.SelectionPath, y.SelectionPath);
            }

            public int GetHashCode(FormulaRun obj)
            {
                return _selectionPathComparer.GetHashCode(obj.SelectionPath);
            }
        }

        /// <summary>
        /// Comma-joins the items' ToString output for log messages.
        /// </summary>
        private static string StrList<T>(IEnumerable<T> list) => string.Join(", ", list.Select(x => x.ToString()));

        /// <summary>
        /// Yields a header with the item count followed by one indented line per item, or a single
        /// "(none)" line for an empty list; null items print as "(null)".
        /// </summary>
        private static IEnumerable<string> StringListLines<T>(
            string desc, IList<T> list, Func<T, string> toStringFunc = null, string prefix = "")
        {
            if (list.Any())
            {
                yield return $"{prefix}{desc} ({list.Count}):";
                var toStringFuncActual = toStringFunc ?? (x => (x?.ToString() ?? "(null)"));
                foreach (var value in list)
                {
                    yield return prefix + "   " + toStringFuncActual(value);
                }
            }
            else yield return prefix + desc + " (none)";
        }

        /// <summary>
        /// Lazy iterator over a framed summary of compiled and failed formulas, each shown with its
        /// property references.
        /// </summary>
        private IEnumerable<string> GetInitializationSummaryLines()
        {
            yield return "## ---------------------------------------------------------------------------";
            yield return "## InitializeFormulas complete:";

            foreach (var line in StringListLines("Formulas compiled", _formulaInfos, formulaInfo =>
                   formulaInfo.Key + " " + (formulaInfo.IsForRuleFlag ? "[rule flag]" : string.Empty) + " - properties: "
                        + string.Join(", ", formulaInfo.PropertyReferences.Select(p => p.ToString())), "## "))
            {
                yield return line;
            }

            foreach (var line in StringListLines("Formulas NOT compiled", _formulaInfosNotCompiled, formulaInfo =>
                   formulaInfo.Key + " " + (formulaInfo.IsForRuleFlag ? "[rule flag]" : string.Empty) + " - properties: "
                        + string.Join(", ", formulaInfo.PropertyReferences.Select(p => p.ToString())), "## "))
            {
                yield return line;
            }

            yield return "## ---------------------------------------------------------------------------";
        }

        /// <summary>
        /// Iterates every loaded formula and records each bound property's text against that
        /// formula's key.
        /// </summary>
        private IDictionary<string, string> GetFormulasPerCatProp(FormulaRecordLookup loadedFormulas)
        {
            var formulasPerCatProp = new Dictionary<string, string>();
            var formulaCounter = 0;
            foreach (var loadedFormula in loadedFormulas)
            {
                // The counters are incremented inside the log lambdas, so the numbering advances
                // only when Spew actually evaluates the message.
                Spew.WriteLine(() => $"=== loadedFormulas kvp {++formulaCounter,2} of {loadedFormulas.Count,2}:  {loadedFormula.Key} -> {loadedFormula.Value?.Code ?? "(null)"}");

                var bindingCounter = 0;
                foreach (var propertyBinding in loadedFormula.Value.BoundProperties)
                {
                    Spew.WriteLine(() => $"===      propertyBinding {++bindingCounter,2} of {loadedFormula.Value.BoundProperties.Count,2}:  {propertyBinding.PropRef}");

                    // Add throws ArgumentException when a second formula binds the same property
                    // text.
                    formulasPerCatProp.Add(propertyBinding.PropRef.ToString(), loadedFormula.Key);
                }
            }

            return formulasPerCatProp;
        }

        /// <summary>
        /// Runs one formula for one path, turns failures into error strings, and stores the result.
        /// Only non-rule paths whose value changed, or whose result is RecalcRequired, are appended
        /// to changedPaths for the next pass.
        /// </summary>
        private void ExecuteFormula(
            ConfigData data,
            SelectionPath path,
            FormulaInfo formula,
            ICalculationInstrumenter instrumenter,
            ConfigData delta,
            ConfigData differences,
            List<SelectionPath> changedPaths)
        {
            Spew.WriteLine(() => $"++ ExecuteFormula(path:{path}, formula:{formula.Key}{(formula.IsForRuleFlag ? "[RF]" : string.Empty)}");
            // A Waiting value already in the delta for this path makes the run a no-op, so that
            // value is neither overwritten nor marked changed.
            if (delta.TryGetProperty(path, out var deltaValue) && deltaValue.Is(SpecialValue.Waiting))
            {
                Spew.WriteLine(() => $"##:         -- Result on path {path}: {deltaValue} - ignoring");
                return;
            }

            object result;
            try
            {
                // With an instrumenter the call is traced; otherwise the formula gets a no-op
                // instrumenter.
                result = instrumenter != null ? instrumenter.TraceFormula(data, path, formula) : formula.Method(data, path, NullFormulaInstumenter.Instance);
            }
            catch (RecalcNeededException ex)
            {
                _logger.LogError(
                    ex, $"Detected pending recalculate while executing formula \"{formula.Key}\" for selection path \"{path}\". Formula run NOT aborted.");
                // The run is not aborted; the path gets "#RECALC!" as its value.
                result = "#RECALC!";
            }
            catch (SpecialValueException exception)
            {
                // A Waiting special value is reported as "#REF!"; any other special value is
                // stored as its own string.
                result = exception.SpecialValue == SpecialValue.Waiting
                    ? "#REF!"
                    : exception.SpecialValue.GetString();
            }
            catch (FunctionArgumentIndexOutOfRangeException)
            {
                result = "#REF!";
            }
            catch (NotFoundException ex)
            {
                result = "#REF!";
                _logger.LogError(
                    ex, $"Error executing formula \"{formula.Key}\", selection path \"{path}\" not found.");
            }
            catch (FunctionNotFoundException ex)
            {
                result = "#NAME?";
                _logger.LogError(
                    ex, $"Error executing formula \"{formula.Key}\" on selection path \"{ex.SelectionPath}\":  function \"{ex.FunctionName}\" was not found.");
            }
            catch (InvalidExternalTokenException ex)
            {
                result = "#ERROR!";
                _logger.LogError(
                    ex, $"Error executing formula \"{formula.Key}\" on selection path \"{ex.SelectionPath}\":  token \"{ex.TokenText}\" was invalid.");
            }
            catch (DivideByZeroException ex)
            {
                result = "#DIV/0!";
                _logger.LogError(
                    ex, $"Error executing formula \"{formula.Key}\" for selection path \"{path}\", cannot divide by zero.");
            }
            catch (Exception ex)
            {
                // The catch-all means no exception from the formula call itself leaves this
                // method, so the RecalcNeededException handler in RecalculateSelections only sees
                // exceptions thrown outside this try block.
                result = "#ERROR!";
                _logger.LogError(
                    ex, $"General error executing formula \"{formula.Key}\" for selection path \"{path}\".");
            }

            // Rule-formula paths are stored through SetRuleFormula and never enter the delta or
            // changedPaths, so they never cause another pass.
            if (!path.IsRuleFormula())
            {
                // SetProperty reports whether the stored value actually differed; only then is the
                // result copied to the delta.
                var valueChanged = data.SetProperty(path, result);
                if (valueChanged)
                {
                    delta.SetProperty(path, result);
                    // differences is allocated only when an instrumenter exists, which this check
                    // matches.
                    if (instrumenter != null) differences.SetProperty(path, result);
                }

                // A RecalcRequired result is queued even when unchanged, so the next pass revisits
                // the path.
                if (valueChanged || result.Is(SpecialValue.RecalcRequired))
                {
                    changedPaths.Add(path);

                    Spew.WriteLine(() => $"##:         changed path added (valueChanged={valueChanged}): {path}");
                }
            }
            else
            {
                data.SetRuleFormula(path, result);
            }

            Spew.WriteLine(() => $"##:         -- Result on path {path}: {formula.Key} -> {result?.ToString() ?? "(null)"}");
        }

        private Dictionary<string, List<FormulaInfo>> BuildPropertiesBoundToFormulas(FormulaRecordLookup formulaLookup, IEnumerable<FormulaInfo> formulas)
        {
            // ToDictionary throws if two compiled formula keys differ only in case, because the
            // lookup ignores case.
            var formulaInfoLookup = formulas.ToDictionary(f => f.Key, f => f, StringComparer.OrdinalIgnoreCase);

            // Maps each bound property text to the compiled formulas bound to it, using
            // case-insensitive keys. Formulas missing from the compiled set are logged and left
            // out.
            return formulaLookup
                .SelectMany(f => f.Value.BoundProperties.Select(p => new { PropertyKey = p.ToString(), Formula = GetFormulaInfo(f.Key, formulaInfoLookup) }).Where(x => x.Formula != null))
                .GroupBy(x => x.PropertyKey)
                .ToDictionary(x => x.Key, x => x.Select(p => p.Formula).ToList(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Logs a missing key and returns null, which callers filter out.
        /// </summary>
        private FormulaInfo GetFormulaInfo(string formulaKey, IReadOnlyDictionary<string, FormulaInfo> formulaInfoLookup)
        {
            if (!formulaInfoLookup.TryGetValue(formulaKey, out var f))
            {
                _logger.LogError("Unable to find referenced formula \"" + formulaKey + "\".");
            }

            return f;
        }

        /// <summary>
        /// Recalculate a set of formulas until the number of recalculations encountered exceeds the maximum number 
        /// specified by configuration settings.
        /// </summary>
        /// <param name="data">
        /// The model data.
        /// </param>
        /// <param name="instrumenter">The instrumenter.</param>
        /// <param name="affectedPaths">
        /// The selection paths affected.
        /// </param>
        /// <param name="delta">
        /// The recalculation delta containing the modified set of data since the last full recalculation.
        /// </param>
        private void RecalculateUntilStable(ConfigData data, ICalculationInstrumenter instrumenter, List<SelectionPath> affectedPaths, ConfigData delta)
        {
            // The comparer is used for all set operations below, so paths are matched by
            // SelectionPathComparer rather than by object identity.
            var spcomparer = new SelectionPathComparer();
            // The do-while runs at least one pass, even with no affected paths. It stops when a
            // pass leaves no paths or recalculationCount reaches MaxRecalculations. For example,
            // with a maximum of 3, passes run with counts 0, 1 and 2, and after the third the
            // incremented count 3 is not below 3, so at most three passes run. A maximum of 1 or
            // less allows one pass.
            var recalculationCount = 0;
            var unproductiveRecalculationCount = 0;
            // Starts at -1 so the first pass can never match a previous count.
            var previousPathsDoneCount = -1;
            // Four random bytes, Base64-encoded, tag every log line of this call so interleaved
            // calls can be told apart in the log.
            var passId = new byte[4]; new Random().NextBytes(passId); var passIdB64 = Convert.ToBase64String(passId);

            do
            {
                Spew.WriteLine(
                    () => $"##-> [{passIdB64,-9}] - #{recalculationCount,3} _ ------ new recalculate pass ------");

                // Get updated set of affected formulas.
                Spew.WriteLine(
                    () => $"##-> [{passIdB64,-9}] - #{recalculationCount,3} / changed ... {affectedPaths.Count,3} paths: {string.Join(", ", affectedPaths.Select(p => p.ToString()).OrderBy(s => s))}");

                // Cloned before RecalculateSelections replaces affectedPaths, so this pass's input
                // can be compared with its output.
                var originalChangedPaths = affectedPaths.Select(SelectionPath.Clone).ToList();
                // Only logs a warning for changed paths with no bound formula; it does not alter
                // which runs are scheduled.
                CheckBoundFormulas(originalChangedPaths);
                // The returned paths are those whose values this pass changed; they become the
                // next pass's input.
                affectedPaths = RecalculateSelections(delta, data, affectedPaths, instrumenter);

                // Example: input {A, B} with this pass changing {B, C} gives done {A}, left {B}
                // and new {C}.
                var pathsDone = originalChangedPaths.Except(affectedPaths, spcomparer).ToList();
                var pathsLeft = affectedPaths.Intersect(originalChangedPaths, spcomparer).ToList();
                var pathsNew = affectedPaths.Except(originalChangedPaths, spcomparer).ToList();
                Spew.WriteLine(
                    () => $"##<- [{passIdB64,-9}] - #{recalculationCount,3} | done ...... {pathsDone.Count,3} paths: {string.Join(", ", pathsDone.Select(p => p.ToString()).OrderBy(s => s))}");
                Spew.WriteLine(
                    () => $"##<- [{" ",-9}]    {" ",3} | left ...... {pathsLeft.Count,3} paths: {string.Join(", ", pathsLeft.Select(p => p.ToString()).OrderBy(s => s))}");
                Spew.WriteLine(
                    () => $"##<- [{" ",-9}]    {" ",3} \\ added ..... {pathsNew.Count,3} paths: {string.Join(", ", pathsNew.Select(p => p.ToString()).OrderBy(s => s))}");
                // A pass that finishes nothing, or finishes the same number of paths as the last
                // one, is counted as unproductive; the count is only logged and does not end the
                // loop.
                if (pathsDone.Count == 0 || pathsDone.Count == previousPathsDoneCount)
                {
                    ++unproductiveRecalculationCount;
                    Spew.WriteLine(
                        () => $"##<- [{" ",-9}]    {" ",3} * -=[ *** UNPRODUCTIVE RECALC *** ]=- (***unproductiveRecalculationCount now: {unproductiveRecalculationCount}; pathsDone.Count: {pathsDone.Count}, previousPathsDoneCount: {previousPathsDoneCount}");
                }

                previousPathsDoneCount = pathsDone.Count;

                // Scans the whole data, not just this pass's paths, for values whose text equals
                // the RecalcRequired string; null values never match.
                var pathsNeedingRecalc = data.GetAllSelectionPathValues(pathValue => pathValue.Value?.ToString() == SpecialValue.RecalcRequired.GetString()).Select(pathValue => pathValue.Path).ToList();
                Spew.WriteLine(
                    () => $"##<- [{" ",-9}]    {" ",3} + #RECALC.... {pathsNeedingRecalc.Count,3} paths: {string.Join(", ", pathsNeedingRecalc.Select(p => p.ToString()).OrderBy(s => s))}");

                // re-evaluate paths containing #RECALC - these need to be re-calculated
                affectedPaths = affectedPaths.Concat(pathsNeedingRecalc).Distinct(spcomparer).ToList();
            }
            while (affectedPaths.Any() && ++recalculationCount < _options.Value.MaxRecalculations);
        }

        /// <summary>
        /// Turns changed paths into formula runs, executes them in order and returns the paths
        /// whose values changed.
        /// </summary>
        private List<SelectionPath> RecalculateSelections(ConfigData delta, ConfigData data, IEnumerable<SelectionPath> selectionPaths, ICalculationInstrumenter instrumenter)
        {
            var newChangedPaths = new List<SelectionPath>();
            var differences = instrumenter != null ? new ConfigData(ignoreValueCase: true) : null;

            // Runs for formulas that read a changed property, deduplicated by formula and path.
            var prioritizedFormulaRuns = PrioritizeFormulaRuns(data, selectionPaths).ToList();
            // Adds runs for changed paths whose own property the data marks for recalculation,
            // using the formula bound to that property, unless a dependency run already targets
            // the same path.
            var explicitPropertyFormulaRuns = GetExplicitPropertyRecalculations(data, selectionPaths)
                .Except(prioritizedFormulaRuns, new FormulaRunComparerBySelectionPath()).ToList();

            List<FormulaRun> formulaRuns;
            if (explicitPropertyFormulaRuns.Any())
            {
                Spew.WriteLine(
                    () => $"##% {prioritizedFormulaRuns.Count,3} prioritized formula runs: {StrList(prioritizedFormulaRuns)}");
                Spew.WriteLine(
                    () => $"##% {explicitPropertyFormulaRuns.Count,3} explicit    formula runs: {StrList(explicitPropertyFormulaRuns)}");

                // Dependency runs execute first and explicit recalculations after them.
                formulaRuns = prioritizedFormulaRuns
                    .Concat(explicitPropertyFormulaRuns)
                    .ToList();

                Spew.WriteLine(
                    () => $"##% {formulaRuns.Count,3} == total");
            }
            else
            {
                formulaRuns = prioritizedFormulaRuns.ToList();
                
                Spew.WriteLine(
                    () => $"##% {formulaRuns.Count,3} formula runs: {StrList(formulaRuns)}");
            }

            var formulaCounter = 1; var formulaCount = formulaRuns.Count;
            // data is updated after each run, so later runs in the same pass read earlier runs'
            // results.
            foreach (var formulaRun in formulaRuns)
            {
                // Gated on the logger's Debug level as well as on Spew.
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    Spew.WriteLine(
                        () => $"##: {formulaCounter,3}/{formulaCount,3} Executing on path {formulaRun.SelectionPath}: {formulaRun.FormulaInfo.Key}{(formulaRun.FormulaInfo.IsForRuleFlag ? "[RF]" : string.Empty)}");
                }

                try
                {
                    // A RecalcNeededException is only logged, and the remaining runs of the pass
                    // still execute.
                    ExecuteFormula(data, formulaRun.SelectionPath, formulaRun.FormulaInfo, instrumenter, delta, differences,
                        newChangedPaths);
                }
                catch (RecalcNeededException ex)
                {
                    Spew.WriteLine(
                        () => $"##%!! RecalcNeededException - #RECALC found on path {ex.SelectionPath}, under path {formulaRun.SelectionPath}, in formula {formulaRun.FormulaInfo.Key}.");
                }
                ++formulaCounter;
            }
            
            if (instrumenter != null) {
                // One trace per pass, holding every value this pass changed.
                instrumenter.TraceRecalculation(differences);
            }

            return newChangedPaths;
        }

        /// <summary>
        /// Both missing steps throw the same message.
        /// </summary>
        private void AssertInitialized()
        {
            if (!_isContextInitialized)
            {
                throw new Exception(string.Format(CalcEngineStrings.CalculationEngineNotInitialized));
            }

            if (!_areFormulasInitialized)
            {
                throw new Exception(string.Format(CalcEngineStrings.CalculationEngineNotInitialized));
            }
        }

        private void CheckBoundFormulas(List<SelectionPath> paths)
        {
            foreach (var path in paths) CheckBoundFormula(path);
        }

        private void CheckBoundFormula(SelectionPath path)
        {
            // Warns when neither the relative nor the absolute reference of the path has a bound
            // formula.
            if (!_formulaIdPerCatPropDic.ContainsKey(path.GetRelativePropertyReference().ToString()) &&
                !_formulaIdPerCatPropDic.ContainsKey(path.GetPropertyReference().ToString()))
            {
                Spew.WriteLine(
                    () => $"##%!! CheckBoundFormula - WARNING: no formula found for calculating path: {path}");
            }
        }


        private FormulaInfo CompileFormula(KeyValuePair<string, FormulaRecord> formulaEntry)
        {
            FormulaInfo formulaInfo;
            // A missing debug setting counts as false.
            var isDebug = formulaEntry.Value.IsDebug ?? false;
            try
            {
                formulaInfo = _formulaCompiler.Compile(formulaEntry.Value.Code,
                    Context, formulaEntry.Key, formulaEntry.Value.RuleFlagIds,
                    Context.FormulaParseModifier, isDebug);
            }
            catch (Exception ex)
            {
                // A compile failure is logged and replaced by an uncompiled placeholder with no
                // property references, so the formula lands in the not-compiled list and is never
                // indexed.
                _logger.LogError(ex, "Unable to compile formula \"" + formulaEntry.Key + "\"");
                formulaInfo = new FormulaInfo {
                    Key = formulaEntry.Key,
                    PropertyReferences = new List<PropertyReference>(),
                    IsDebug = isDebug,
                    IsCompiled = false
                };
            }
            return formulaInfo;
        }

        private IEnumerable<FormulaRun> PrioritizeFormulaRuns(ConfigData data, IEnumerable<SelectionPath> changedPaths)
        {
            // Collects the runs of every changed path and keeps the first run for each formula key
            // and path text pair.
            return changedPaths
                .SelectMany(changedPath => AggregateFormulaRuns(data, changedPath))
                .DistinctBy(run => new { Key = run.FormulaInfo.Key, Path = run.SelectionPath.ToString() });
        }

        private IEnumerable<FormulaRun> PrioritizeFormulaRuns(ConfigData data, SelectionPath changedPath)
        {
            // Keeps the first run for each formula key and path text pair.
            return AggregateFormulaRuns(data, changedPath)
                .DistinctBy(run => new { Key = run.FormulaInfo.Key, Path = run.SelectionPath.ToString() });
        }

        private IEnumerable<FormulaRun> AggregateFormulaRuns(ConfigData data, SelectionPath changedPath)
        {
            var propertyReference = changedPath.GetPropertyReference();
            // Formulas that read the relative form of the changed property are expanded only for
            // bindings in the changed category. Those that read the absolute form are expanded for
            // all their bindings, and the two sets are unioned.
            var relativeFormulaBoundProperties = GetAffectedFormulasByRelativeProperty(propertyReference)
                .SelectMany(f => ListBoundPropertyFormulaRuns(data, changedPath, f, true));

            // Get dependent formulas via absolute property reference:

            var absoluteFormulaBoundProperties = GetAffectedFormulasByAbsoluteProperty(propertyReference)
                .SelectMany(f => ListBoundPropertyFormulaRuns(data, changedPath, f, false));
            
            // Get unique formula IDs of both relative and absolute references:

            return relativeFormulaBoundProperties.Union(absoluteFormulaBoundProperties);
        }

        private IEnumerable<FormulaRun> ListBoundPropertyFormulaRuns(
            ConfigData data, SelectionPath changedPath, FormulaInfo formulaInfo, bool isRelativeProperty)
        {
            var paths = Enumerable.Empty<FormulaRun>();
            // A formula with no record in Context.Formulas produces no runs; the query is lazy and
            // runs when the caller enumerates it.
            if (Context.Formulas.TryGetValue(formulaInfo.Key, out FormulaRecord formulaRecord))
            {
                paths = GetAffectedBoundProperties(changedPath, formulaRecord, isRelativeProperty)
                        .SelectMany(binding => GetExpandedSelectionPaths(data, changedPath, binding.PropRef)
                            .Select(path => new FormulaRun {
                                SelectionPath = path,
                                FormulaInfo = formulaInfo,
                            }));
            }
            return paths;
        }

        private IEnumerable<FormulaRun> GetExplicitPropertyRecalculations(ConfigData data, IEnumerable<SelectionPath> selectionPaths)
        {
            // Only paths the data flags for recalculation become runs; paths with no compiled
            // bound formula are dropped.
            return selectionPaths
                .Where(data.PropertyIsRecalc)
                .Select(path => new FormulaRun {
                    SelectionPath = path,
                    FormulaInfo = GetFormulaBoundToProperty(path.GetPropertyReference()),
                })
                .Where(f => f.FormulaInfo != null);
        }

        private FormulaInfo GetFormulaBoundToProperty(PropertyReference propertyReference)
        {
            // Scans every formula for one binding that equals the reference, using
            // PropertyReference equality.
            var formulaRecords = Context.Formulas
                .Where(f => f.Value.BoundProperties.Select(p => p.PropRef).Contains(propertyReference))
                .ToList();
            if (formulaRecords.Count == 0) return null;

            // The first matching record wins; if it did not compile, no FormulaInfo is found and
            // null is returned.
            var formulaRecord = formulaRecords[0];
            return _formulaInfos.FirstOrDefault(f => f.Key == formulaRecord.Key);
        }

        private IEnumerable<FormulaInfo> GetAffectedFormulasByRelativeProperty(PropertyReference propertyReference)
        {
            // Looks up formulas by the relative form of the reference; a reference with no
            // dependents gives an empty sequence.
            var relativePropertyReference = propertyReference.GetRelative().ToString();
            if (!_formulasDependentOnProperties.TryGetValue(relativePropertyReference, out var formulas)) {
                return Enumerable.Empty<FormulaInfo>();
            } else {
                return formulas;
            }
        }

        private IEnumerable<FormulaInfo> GetAffectedFormulasByAbsoluteProperty(PropertyReference propertyReference)
        {
            // Looks up formulas by the reference's full text; a missing key gives an empty
            // sequence.
            var propertyReferenceText = propertyReference.ToString();
            if (!_formulasDependentOnProperties.TryGetValue(propertyReferenceText, out var formulas)) {
                return Enumerable.Empty<FormulaInfo>();
            } else {
                return formulas;
            }
        }
    }
}
