using System;

namespace Renlerio.CalcEngine
{
    /// <summary>
    /// The place of one property in the data: "Category/SelectionKey/Property", e.g. "Items/2/Price".
    /// A path with no selection, "Items//Price", names every selection of its category.
    /// </summary>
    public class SelectionPath
    {
        /// <summary>
        /// Reads the text form "Category/SelectionKey/Property".
        /// </summary>
        public SelectionPath(string path)
        {
            var parts = path.Split('/');
            CategoryKey = parts[0];
            SelectionKey = int.TryParse(parts[1], out var selectionKey) ? selectionKey : 0;
            PropertyKey = parts[2];
        }

        public SelectionPath(string categoryKey, int selectionKey, string propertyKey)
            : this(categoryKey, selectionKey, propertyKey, false)
        {
        }

        private SelectionPath(string categoryKey, int selectionKey, string propertyKey, bool isRuleFormula)
        {
            CategoryKey = categoryKey;
            SelectionKey = selectionKey;
            PropertyKey = propertyKey;
            _isRuleFormula = isRuleFormula;
        }

        public string CategoryKey { get; }

        /// <summary>
        /// The selection, numbered from 1; 0 for a selectionless path.
        /// </summary>
        public int SelectionKey { get; }

        public string PropertyKey { get; }

        public bool IsSelectionless => SelectionKey == 0;

        public static SelectionPath Clone(SelectionPath path) =>
            new SelectionPath(path.CategoryKey, path.SelectionKey, path.PropertyKey, path._isRuleFormula);

        /// <summary>
        /// The path of a referenced property seen from this path; it keeps a rule-flag mark.
        /// </summary>
        public SelectionPath For(PropertyReference propertyReference) =>
            For(propertyReference.CategoryKey, propertyReference.PropertyKey, propertyReference.IsInAggregateContext, propertyReference.IsRuleFlag);

        /// <summary>
        /// No category means this category; in this category and outside an aggregate the path keeps
        /// this selection; an aggregate, or another category, gives a selectionless path.
        /// </summary>
        public SelectionPath For(string categoryKey, string propertyKey, bool isInAggregateContext) =>
            For(categoryKey, propertyKey, isInAggregateContext, false);

        /// <summary>
        /// The absolute reference to this path's property.
        /// </summary>
        public PropertyReference GetPropertyReference() => new PropertyReference(CategoryKey + "." + PropertyKey);

        public PropertyReference GetRelativePropertyReference() => new PropertyReference(PropertyKey);

        /// <summary>
        /// True when the path holds the result of a rule-flag formula.
        /// </summary>
        public bool IsRuleFormula() => _isRuleFormula;

        public override string ToString() => $"{CategoryKey}/{(IsSelectionless ? string.Empty : SelectionKey.ToString())}/{PropertyKey}";

        /// <summary>
        /// This path in another selection of the same category.
        /// </summary>
        internal SelectionPath ForSelection(int selectionKey) => new SelectionPath(CategoryKey, selectionKey, PropertyKey, _isRuleFormula);

        private SelectionPath For(string categoryKey, string propertyKey, bool isInAggregateContext, bool isRuleFormula)
        {
            var category = string.IsNullOrEmpty(categoryKey) ? CategoryKey : categoryKey;
            var keepsSelection = !isInAggregateContext && string.Equals(category, CategoryKey, StringComparison.OrdinalIgnoreCase);
            return new SelectionPath(category, keepsSelection ? SelectionKey : 0, propertyKey, isRuleFormula);
        }

        private readonly bool _isRuleFormula;
    }
}
