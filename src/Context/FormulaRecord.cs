using System.Collections.Generic;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// A formula and the properties its result is written to.
    /// </summary>
    public class FormulaRecord
    {
        /// <summary>
        /// The formula text, e.g. "[Price]*[Qty]".
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// If true, an instrumented run records a diagnostic tree of the formula's nodes.
        /// </summary>
        public bool? IsDebug { get; set; }

        /// <summary>
        /// Set for a formula that computes a rule flag.
        /// </summary>
        public (string categoryKey, string ruleFlagId)? RuleFlagIds { get; set; }

        public List<PropertyBinding> BoundProperties { get; set; } = new List<PropertyBinding>();
    }
}
