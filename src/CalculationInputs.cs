using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;

namespace Renlerio.CalcEngine
{
    /// <summary>
    /// What a formula needs to run: data, the context it compiles against, and the path it runs at.
    /// </summary>
    public class CalculationInputs
    {
        public ConfigData Data { get; set; }

        public ConfigContext Context { get; set; }

        public SelectionPath SelectionPath { get; set; }
    }
}
