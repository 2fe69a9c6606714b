/*
 * Declares one operation: compiling formula text against a ConfigContext into a FormulaInfo, whose
 * Method the tests run on data at a selection path.
 */
using Renlerio.CalcEngine.Context;

namespace Renlerio.CalcEngine.Formulas
{
    /// <summary>
    /// Compiles formula text to a delegate.
    /// </summary>
    public interface IFormulaCompiler
    {
        FormulaInfo Compile(string formula, ConfigContext context, string formulaKey = null,
            (string categoryKey, string ruleFlagId)? ruleFlagIds = null,
            IFormulaParseModifier formulaParseModifier = null, bool isDebug = false);
    }
}
