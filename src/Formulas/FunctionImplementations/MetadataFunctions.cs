namespace Renlerio.CalcEngine.Formulas.FunctionImplementations
{
    /// <summary>
    /// The implementations of metadata functions; none is registered.
    /// </summary>
    internal static class MetadataFunctions
    {
    }
}
