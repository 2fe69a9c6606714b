namespace Renlerio.CalcEngine
{
    /// <summary>
    /// A function argument that may be left empty, as in PMT(0.01,12,1000,,).
    /// </summary>
    public class Optional<T> : IOptional
    {
        private Optional(bool hasValue, T value)
        {
            HasValue = hasValue;
            Value = value;
        }

        /// <summary>
        /// The empty argument.
        /// </summary>
        public static Optional<T> Empty { get; } = new Optional<T>(false, default);

        public bool HasValue { get; }

        public T Value { get; }

        public static Optional<T> ToOptional(T value) => new Optional<T>(true, value);
    }
}
