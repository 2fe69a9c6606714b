using System;
using System.Collections.Generic;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Diagnostics;

namespace Renlerio.CalcEngine.Formulas
{
    /// <summary>
    /// A compiled formula.
    /// </summary>
    public class FormulaInfo
    {
        public string Key { get; set; }

        /// <summary>
        /// Runs the formula over the data at a selection path.
        /// </summary>
        public Func<ConfigData, SelectionPath, IFormulaInstrumenter, object> Method { get; set; }

        /// <summary>
        /// The properties the formula reads, each once.
        /// </summary>
        public List<PropertyReference> PropertyReferences { get; set; }

        public bool IsForRuleFlag { get; set; }

        public bool IsDebug { get; set; }

        public bool IsCompiled { get; set; }
    }
}
