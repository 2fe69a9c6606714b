namespace Renlerio.CalcEngine
{
    /// <summary>
    /// A reference to a property, as a formula reads it when it asks for the reference itself
    /// rather than its value.
    /// </summary>
    public interface IPropertyReference
    {
    }
}
