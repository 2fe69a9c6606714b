using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.CalcEngine.Exceptions;
using Renlerio.CalcEngine.SpecialValues;
using Renlerio.Core.Exceptions;

namespace Renlerio.CalcEngine.Data
{
    /// <summary>
    /// Configuration data: categories, their numbered selections and the selections' properties,
    /// keys ignoring case.
    /// </summary>
    public class ConfigData : Dictionary<string, CategoryData>
    {
        private readonly bool _ignoreValueCase;

        /// <param name="ignoreValueCase">
        /// If true, text values that differ only in case are not a change.
        /// </param>
        public ConfigData(bool ignoreValueCase = false)
            : base(StringComparer.OrdinalIgnoreCase)
        {
            _ignoreValueCase = ignoreValueCase;
        }

        /// <summary>
        /// The results of rule-flag formulas by selection path text, kept apart from the properties.
        /// </summary>
        public Dictionary<string, object> RuleFormulas { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        #region Reads

        /// <summary>
        /// The value at the path, converted to T; a selectionless path reads the category's first
        /// selection. A missing value is default(T) when useDefaultIfMissing is set, else it throws
        /// <see cref="NotFoundException"/>; a special value throws.
        /// </summary>
        public T GetProperty<T>(SelectionPath path, bool useDefaultIfMissing)
        {
            var selection = path.IsSelectionless
                ? (TryGetValue(path.CategoryKey, out var category) ? category.Values.FirstOrDefault() : null)
                : GetSelection(path);

            if (selection == null || !selection.TryGetValue(path.PropertyKey, out var value))
            {
                return useDefaultIfMissing ? default : throw new NotFoundException($"Selection path \"{path}\" was not found.");
            }

            return ToType<T>(path, value);
        }

        /// <summary>
        /// The property of every selection of the path's category, in key order. A selection that
        /// lacks it gives default(T) when useDefaultIfMissing is set, else it is left out.
        /// </summary>
        public T[] GetPropertySet<T>(SelectionPath path, bool useDefaultIfMissing)
        {
            if (!TryGetValue(path.CategoryKey, out var category))
            {
                return Array.Empty<T>();
            }

            var values = new List<T>();
            foreach (var selection in category)
            {
                if (selection.Value.TryGetValue(path.PropertyKey, out var value))
                {
                    values.Add(ToType<T>(path.ForSelection(selection.Key), value));
                }
                else if (useDefaultIfMissing)
                {
                    values.Add(default);
                }
            }

            return values.ToArray();
        }

        public IPropertyReference GetPropertyReference(SelectionPath path) => path.GetPropertyReference();

        public bool TryGetProperty(SelectionPath path, out object value)
        {
            value = null;
            var selection = GetSelection(path);
            return selection != null && selection.TryGetValue(path.PropertyKey, out value);
        }

        /// <summary>
        /// True when the path holds #RECALC!.
        /// </summary>
        public bool PropertyIsRecalc(SelectionPath path) =>
            TryGetProperty(path, out var value) && value.Is(SpecialValue.RecalcRequired);

        public List<SelectionPath> GetAllSelectionPaths() =>
            GetAllSelectionPathValues(_ => true).Select(v => v.Path).ToList();

        public IEnumerable<(SelectionPath Path, object Value)> GetAllSelectionPathValues(Func<(SelectionPath Path, object Value), bool> predicate) =>
            from category in this
            from selection in category.Value
            from property in selection.Value
            let pathValue = (Path: new SelectionPath(category.Key, selection.Key, property.Key), Value: property.Value)
            where predicate(pathValue)
            select pathValue;

        /// <summary>
        /// The paths of the category's selections that hold the property.
        /// </summary>
        public IEnumerable<SelectionPath> GetSelectionPaths(string categoryKey, string propertyKey) =>
            TryGetValue(categoryKey, out var category)
                ? category.Where(s => s.Value.ContainsKey(propertyKey)).Select(s => new SelectionPath(categoryKey, s.Key, propertyKey))
                : Enumerable.Empty<SelectionPath>();

        /// <summary>
        /// One path for every selection of a selectionless path's category, whether or not it holds
        /// the property yet.
        /// </summary>
        public List<SelectionPath> ExpandSelectionPaths(SelectionPath selectionlessPath) =>
            TryGetValue(selectionlessPath.CategoryKey, out var category)
                ? category.Keys.Select(selectionlessPath.ForSelection).ToList()
                : new List<SelectionPath>();

        /// <summary>
        /// The path that a formula run at contextPath reads for the reference.
        /// </summary>
        public SelectionPath ResolvePath(SelectionPath contextPath, PropertyReference propertyReference) =>
            contextPath.For(propertyReference);

        /// <summary>
        /// One "path = value" line for each property.
        /// </summary>
        public string ToDebugString() =>
            string.Join(Environment.NewLine, GetAllSelectionPathValues(_ => true).Select(v => $"{v.Path} = {v.Value}"));

        #endregion

        #region Writes

        /// <summary>
        /// Writes the value, creating the category and the selection when missing.
        /// </summary>
        /// <returns>Whether the value changed.</returns>
        public bool SetProperty(SelectionPath path, object value)
        {
            if (!TryGetValue(path.CategoryKey, out var category))
            {
                this[path.CategoryKey] = category = new CategoryData();
            }

            if (!category.TryGetValue(path.SelectionKey, out var selection))
            {
                category[path.SelectionKey] = selection = new SelectionData();
            }

            var changed = !selection.TryGetValue(path.PropertyKey, out var oldValue) || !ValuesEqual(oldValue, value);
            selection[path.PropertyKey] = value;
            return changed;
        }

        /// <summary>
        /// Keeps a rule-flag formula's result in <see cref="RuleFormulas"/>.
        /// </summary>
        public void SetRuleFormula(SelectionPath path, object value) => RuleFormulas[path.ToString()] = value;

        /// <summary>
        /// Writes the changes, copying each changed value into delta (and differences). A selection
        /// that comes with no properties is a deletion: its paths count as changed and are marked
        /// #WAITING! in delta, its values are cleared, and it is returned in deletedSelections for
        /// the caller to remove.
        /// </summary>
        /// <returns>The changed paths.</returns>
        public List<SelectionPath> Merge(ConfigData changes, out List<SelectionPath> deletedSelections, ConfigData delta, ConfigData differences = null)
        {
            var changedPaths = new List<SelectionPath>();
            deletedSelections = new List<SelectionPath>();

            foreach (var category in changes)
            {
                foreach (var selection in category.Value)
                {
                    if (selection.Value.Count == 0)
                    {
                        var deletedSelection = new SelectionPath(category.Key, selection.Key, null);
                        var existing = GetSelection(deletedSelection);
                        if (existing == null)
                        {
                            continue;
                        }

                        foreach (var propertyKey in existing.Keys)
                        {
                            var path = new SelectionPath(category.Key, selection.Key, propertyKey);
                            var waiting = SpecialValue.Waiting.GetString();
                            delta.SetProperty(path, waiting);
                            differences?.SetProperty(path, waiting);
                            changedPaths.Add(path);
                        }

                        existing.Clear();
                        deletedSelections.Add(deletedSelection);
                        continue;
                    }

                    foreach (var property in selection.Value)
                    {
                        var path = new SelectionPath(category.Key, selection.Key, property.Key);
                        if (SetProperty(path, property.Value))
                        {
                            delta.SetProperty(path, property.Value);
                            differences?.SetProperty(path, property.Value);
                            changedPaths.Add(path);
                        }
                    }
                }
            }

            return changedPaths;
        }

        #endregion

        private SelectionData GetSelection(SelectionPath path) =>
            TryGetValue(path.CategoryKey, out var category) && category.TryGetValue(path.SelectionKey, out var selection)
                ? selection
                : null;

        private static T ToType<T>(SelectionPath path, object value)
        {
            if (SpecialValueExtensions.TryParse(value, out var specialValue))
            {
                throw specialValue == SpecialValue.RecalcRequired
                    ? new RecalcNeededException(path)
                    : new SpecialValueException(path, specialValue);
            }

            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
        }

        private bool ValuesEqual(object oldValue, object newValue) =>
            _ignoreValueCase && oldValue is string oldText && newValue is string newText
                ? string.Equals(oldText, newText, StringComparison.OrdinalIgnoreCase)
                : Equals(oldValue, newValue);
    }
}
