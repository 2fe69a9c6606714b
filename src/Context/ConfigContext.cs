using System;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// What formulas compile against: the property types, the formulas and the caller's handlers.
    /// </summary>
    public class ConfigContext
    {
        public string Id { get; set; }

        public DateTime PublishDate { get; set; }

        public PropertyContextLookup Properties { get; set; } = new PropertyContextLookup();

        public FormulaRecordLookup Formulas { get; set; } = new FormulaRecordLookup();

        /// <summary>
        /// Runs the functions and tokens the engine does not know.
        /// </summary>
        public IExternalFunctionExecutor ExternalFunctions { get; set; }

        /// <summary>
        /// Changes each parsed formula before it is compiled.
        /// </summary>
        public IFormulaParseModifier FormulaParseModifier { get; set; }

        /// <summary>
        /// The context of the referenced property, by its property key.
        /// </summary>
        public bool TryGetProperty(PropertyReference propertyReference, out PropertyContext propertyContext) =>
            Properties.TryGetValue(propertyReference.PropertyKey, out propertyContext);
    }
}
