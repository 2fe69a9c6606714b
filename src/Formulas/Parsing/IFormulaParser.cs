using Renlerio.CalcEngine.Context;

namespace Renlerio.CalcEngine.Formulas.Parsing
{
    /// <summary>
    /// Parses formula text to a <see cref="FormulaTree"/>.
    /// </summary>
    public interface IFormulaParser
    {
        /// <summary>
        /// The context whose external functions the parser asks about.
        /// </summary>
        void SetContext(ConfigContext configContext);

        FormulaTree Parse(string formula);
    }
}
