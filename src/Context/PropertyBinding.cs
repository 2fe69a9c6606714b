namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// A property that a formula's result is written to.
    /// </summary>
    public class PropertyBinding
    {
        public PropertyReference PropRef { get; set; }
    }
}
