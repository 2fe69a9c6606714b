/*
 * Builds sample calculation inputs from a formula tree. It collects the tree's property nodes as
 * PropertyReference values and infers a type for each from its key against name patterns. It then
 * builds a ConfigContext holding those types, fills ConfigData with random values grouped by
 * category and selection key, and picks a SelectionPath for the best reference. GenerateInputs
 * runs these steps in order, because the data reads types from the context and the path reads keys
 * from the data. All values come from one shared Random, so a fixed seed repeats them for the same
 * call sequence, but the context Id always comes from Guid.NewGuid.
 */
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Formulas;
using Renlerio.Core.Trees;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Renlerio.CalcEngine
{
    /// <summary>
    /// Responsible for generating sample <see cref="ConfigContext"/> and <see cref="ConfigData"/> instances based on a <see cref="FormulaTree"/>.
    /// </summary>
    public class SampleInputGenerator : ISampleInputGenerator
    {
        /// <summary>
        /// Random.Next excludes its upper bound, so generated integers run from 1 to 9.
        /// NumberMaxValue is also passed as the last argument to the tree search in
        /// GetPropertyReferences.
        /// </summary>
        private const int NumberMinValue = 1;
        private const int NumberMaxValue = 10;
        private const int MaxDecimals = 2;
        /// <summary>
        /// Every property gets row 1; only properties in an aggregate context also get row 2, so an
        /// aggregate sees two values.
        /// </summary>
        private const int FirstSelectionKey = 1;
        private const int SecondSelectionKey = 2;
        /// <summary>
        /// Used for relative references, and when there is no best reference, instead of a real
        /// category key.
        /// </summary>
        private const string DefaultCategoryKey = "RelativeCategory";

        private static readonly DateTime DefaultPublishDate = new DateTime(2018, 12, 21);
        /// <summary>
        /// The patterns are unanchored, so a key such as "UnitPrice" matches "price" anywhere in
        /// it.
        /// </summary>
        private static readonly Regex[] PotentialNumericMatches =
        {
            new Regex("price", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("discount", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("cost", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("total", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("quantity", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("qty", RegexOptions.IgnoreCase | RegexOptions.Compiled)
        };

        /// <summary>
        /// Also unanchored, so any key containing "id", such as "ProductId", is typed as string.
        /// </summary>
        private static readonly Regex[] PotentialTextMatches =
        {
            new Regex(".*id", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(".*desc(ription)?", RegexOptions.IgnoreCase | RegexOptions.Compiled)
        };

        /// <summary>
        /// Returned when the tree contains no property references at all.
        /// </summary>
        private static readonly SelectionPath DefaultSelectionPath = new SelectionPath("SampleCategory/1/SampleProperty");

        private readonly Random _random;

        /// <summary>
        /// Initializes a new instance of the <see cref="SampleInputGenerator"/> class.
        /// </summary>
        /// <param name="seed">An optional seed used for creating random values.</param>
        public SampleInputGenerator(int seed = 0)
        {
            // A seed of 0 means an unseeded Random, so 0 itself can't be used as a repeatable
            // seed.
            this._random = seed == 0 ? new Random() : new Random(seed);
        }

        /// <inheritdoc />
        public CalculationInputs GenerateInputs(FormulaTree formulaTree, ConfigContext context = null)
        {
            var propertyReferences = GetPropertyReferences(formulaTree);
            // A caller-supplied context wins, and its property types then drive the generated
            // values.
            var internalContext = context ?? GenerateConfigContext(propertyReferences);
            var internalData = GenerateConfigData(propertyReferences, internalContext);
            var selectionPath = GenerateSelectionPath(propertyReferences, internalData);

            return new CalculationInputs
            {
                Data = internalData,
                Context = internalContext,
                SelectionPath = selectionPath
            };
        }

        /// <inheritdoc />
        public ConfigContext GenerateConfigContext(FormulaTree formulaTree)
            => GenerateConfigContext(GetPropertyReferences(formulaTree));

        /// <inheritdoc />
        public ConfigData GenerateConfigData(FormulaTree formulaTree, ConfigContext context)
        {
            var properties = GetPropertyReferences(formulaTree);

            return GenerateConfigData(properties, context);
        }

        /// <inheritdoc />
        public SelectionPath GenerateSelectionPath(FormulaTree formulaTree, ConfigData data = null)
        {
            var properties = GetPropertyReferences(formulaTree);

            return this.GenerateSelectionPath(properties, data);
        }

        /// <inheritdoc />
        public object GenerateValue(Type type)
        {
            if (type == typeof(double) || type == typeof(decimal))
            {
                // NextDouble is in [0, 1), so this gives [1, 10) before rounding. For example, 0.5
                // gives 5.5 and 0.9999 gives 9.9991, which rounds to 10.
                return Math.Round(this._random.NextDouble() * 9D + 1, MaxDecimals);
            }

            if (type == typeof(string))
            {
                // A string holds the text of an integer from 1 to 9, such as "7".
                return this._random.Next(NumberMinValue, NumberMaxValue).ToString();
            }

            return this._random.Next(NumberMinValue, NumberMaxValue);
        }

        private static ConfigContext GenerateConfigContext(IEnumerable<PropertyReference> properties)
        {
            var context = new ConfigContext
            {
                Id = Guid.NewGuid().ToString(),
                PublishDate = DefaultPublishDate
            };

            // DistinctBy keeps the first reference for each key, so a repeated property doesn't
            // make Add fail.
            var relevantProperties = properties.DistinctBy(p => p.PropertyKey).ToList();
            var propertyLookup = new PropertyContextLookup();
            foreach (var p in relevantProperties)
            {
                propertyLookup.Add(p.PropertyKey, new PropertyContext { Type = InferType(p) });
            }

            context.Properties = propertyLookup;

            return context;
        }

        /// <summary>
        /// OrderByDescending on a bool puts true first. References with a category key come first,
        /// then those outside an aggregate context. An empty list gives null.
        /// </summary>
        private static PropertyReference GetBestPropertyReference(IEnumerable<PropertyReference> properties) =>
            properties.OrderByDescending(p => !string.IsNullOrWhiteSpace(p.CategoryKey)).ThenByDescending(p => !p.IsInAggregateContext).FirstOrDefault();

        /// <summary>
        /// A non-relative reference uses its own CategoryKey. A relative or null reference gets
        /// DefaultCategoryKey.
        /// </summary>
        private static string GetCategoryKeyOrDefault(PropertyReference propertyReference) =>
            propertyReference?.IsRelative == false ? propertyReference.CategoryKey : DefaultCategoryKey;

        private static List<PropertyReference> GetPropertyReferences(FormulaTree formulaTree)
            => formulaTree.Root.Where(n => n.Children, n => n.NodeType == FormulaNodeType.Property, NumberMaxValue)
                .Select(p => new PropertyReference(p.Token, p.IsAggregateArgument))
                .ToList();

        private static Type InferType(PropertyReference propertyReference)
        {
            // Defaults to double. The numeric patterns are checked first, so a key such as
            // "TotalId" stays double and string applies only when no numeric pattern matches.
            var matchedType = typeof(double);

            if (PotentialNumericMatches.Any(p => p.IsMatch(propertyReference.PropertyKey)))
            {
                matchedType = typeof(double);
            }
            else if (PotentialTextMatches.Any(p => p.IsMatch(propertyReference.PropertyKey)))
            {
                matchedType = typeof(string);
            }

            return matchedType;
        }

        private void AddOrUpdateSelection(CategoryData option, int selectionKey, PropertyReference propertyReference, Type valueType)
        {
            if (!option.TryGetValue(selectionKey, out var selectionData))
            {
                selectionData = new SelectionData();
                option[selectionKey] = selectionData;
            }

            // An existing value is kept, so repeated references to one property don't overwrite
            // it.
            if (!selectionData.ContainsKey(propertyReference.PropertyKey))
            {
                selectionData[propertyReference.PropertyKey] = this.GenerateValue(valueType);
            }
        }

        private ConfigData GenerateConfigData(IEnumerable<PropertyReference> properties, ConfigContext context)
        {
            var internalData = new ConfigData();
            var bestPropertyReference = GetBestPropertyReference(properties);
            var defaultCategoryKey = GetCategoryKeyOrDefault(bestPropertyReference);

            foreach (var p in properties)
            {
                var hasProperty = context.TryGetProperty(p, out var propertyContext);
                // A property missing from the context, as can happen with a caller-supplied one,
                // gets an int value.
                var valueType = hasProperty ? propertyContext.Type : typeof(int);

                // Relative references all share the category chosen from the best reference, so
                // they land in one CategoryData.
                var useCategoryKey = !p.IsRelative ? p.CategoryKey : defaultCategoryKey;
                if (!internalData.TryGetValue(useCategoryKey, out var option))
                {
                    option = new CategoryData();
                    internalData[useCategoryKey] = option;
                }

                this.AddOrUpdateSelection(option, FirstSelectionKey, p, valueType);

                if (p.IsInAggregateContext)
                {
                    this.AddOrUpdateSelection(option, SecondSelectionKey, p, valueType);
                }
            }

            return internalData;
        }

        private SelectionPath GenerateSelectionPath(List<PropertyReference> properties, ConfigData data)
        {
            var bestPropertyReference = GetBestPropertyReference(properties);
            var defaultCategoryKey = GetCategoryKeyOrDefault(bestPropertyReference);

            // Null only when there are no property references.
            if (bestPropertyReference == null)
            {
                return DefaultSelectionPath;
            }

            // With data, this takes the first path found for the chosen category and key, or null
            // if there is none. Without data, it builds a path from the constant
            // DefaultCategoryKey and row 1.
            return data != null
                ? data.GetSelectionPaths(defaultCategoryKey, bestPropertyReference.PropertyKey).FirstOrDefault()
                : new SelectionPath(DefaultCategoryKey, FirstSelectionKey, bestPropertyReference.PropertyKey);
        }
    }
}
