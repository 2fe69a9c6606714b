using System;

namespace Renlerio.CalcEngine
{
    /// <summary>
    /// A property named in a formula: "[Items.Price]" is absolute (category Items, property Price),
    /// "[Price]" is relative to the category of the path the formula runs at.
    /// </summary>
    public class PropertyReference : IPropertyReference, IEquatable<PropertyReference>
    {
        /// <summary>
        /// Reads a formula token; the brackets may be absent, and category and property are split at
        /// the first ".".
        /// </summary>
        public PropertyReference(string token, bool isInAggregateContext = false)
        {
            var text = token.Trim().TrimStart('[').TrimEnd(']');
            var separatorIndex = text.IndexOf('.');
            CategoryKey = separatorIndex < 0 ? null : text.Substring(0, separatorIndex);
            PropertyKey = text.Substring(separatorIndex + 1);
            IsInAggregateContext = isInAggregateContext;
        }

        private PropertyReference(string categoryKey, string propertyKey, bool isInAggregateContext, bool isRuleFlag)
        {
            CategoryKey = categoryKey;
            PropertyKey = propertyKey;
            IsInAggregateContext = isInAggregateContext;
            IsRuleFlag = isRuleFlag;
        }

        /// <summary>
        /// The category, or null for a relative reference.
        /// </summary>
        public string CategoryKey { get; }

        public string PropertyKey { get; }

        /// <summary>
        /// True when the reference is an aggregate argument, so it names every selection of its category.
        /// </summary>
        public bool IsInAggregateContext { get; }

        public bool IsRelative => string.IsNullOrEmpty(CategoryKey);

        /// <summary>
        /// True for a reference made by <see cref="ForRuleFlag"/>.
        /// </summary>
        internal bool IsRuleFlag { get; }

        /// <summary>
        /// The same property with no category.
        /// </summary>
        public PropertyReference GetRelative() => new PropertyReference(null, PropertyKey, IsInAggregateContext, false);

        /// <summary>
        /// The same property with the rule flag id as its category, marked as a rule-flag reference.
        /// </summary>
        public PropertyReference ForRuleFlag(string ruleFlagId) => new PropertyReference(ruleFlagId, PropertyKey, IsInAggregateContext, true);

        /// <summary>
        /// "Category.Property", or "Property" for a relative reference.
        /// </summary>
        public override string ToString() => IsRelative ? PropertyKey : CategoryKey + "." + PropertyKey;

        public bool Equals(PropertyReference other) =>
            other != null && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as PropertyReference);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
    }
}
