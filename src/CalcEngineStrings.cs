namespace Renlerio.CalcEngine
{
    /// <summary>
    /// The engine's messages.
    /// </summary>
    internal static class CalcEngineStrings
    {
        internal const string CalculationEngineNotInitialized = "The calculation engine is not initialized.";
    }
}
