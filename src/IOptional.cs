namespace Renlerio.CalcEngine
{
    /// <summary>
    /// A function argument that may be left empty.
    /// </summary>
    public interface IOptional
    {
        bool HasValue { get; }
    }
}
