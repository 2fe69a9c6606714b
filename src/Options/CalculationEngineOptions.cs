namespace Renlerio.CalcEngine.Options
{
    /// <summary>
    /// The engine's settings, bound from the "calculationEngine" configuration section.
    /// </summary>
    public class CalculationEngineOptions
    {
        /// <summary>
        /// The most recalculation passes one recalculation runs before it stops.
        /// </summary>
        public int MaxRecalculations { get; set; } = 100;
    }
}
