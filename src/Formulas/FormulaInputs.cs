/*
 * Holds the inputs for building one formula: its key, three expression parameters for data,
 * selection path and instrumenter, the config context, dependency references, an optional category
 * and rule-flag key pair, and a debug switch.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Renlerio.CalcEngine.Context;

namespace Renlerio.CalcEngine.Formulas
{
    internal class FormulaInputs
    {
        public string FormulaKey { get; set; }

        public ParameterExpression Data { get; set; }

        public ParameterExpression SelectionPath { get; set; }

        public ParameterExpression Instrumenter { get; set; }

        public ConfigContext Context { get; set; }

        public List<PropertyReference> Dependencies { get; set; }

        public (string categoryKey, string ruleFlagId)? RuleFlagIds { get; set; }

        public bool IsDebug { get; set; }
    }
}
