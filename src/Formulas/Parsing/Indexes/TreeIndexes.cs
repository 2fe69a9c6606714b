namespace Renlerio.CalcEngine.Formulas.Parsing.Indexes
{
    /// <summary>
    /// Represents a Trees index.
    /// </summary>
    public static class TreeIndexes
    {
        /// <summary>
        /// The primary node index.
        /// </summary>
        public const int Primary = 0;

        /// <summary>
        /// Represents an AggregateFunction indexes.
        /// </summary>
        public static class AggregateFunction
        {
            /// <summary>
            /// The source node index
            /// </summary>
            public const int Source = 0;
        }

        /// <summary>
        /// Represents an BinaryStatement indexes.
        /// </summary>
        public static class BinaryStatement
        {
            /// <summary>
            /// The left node index.
            /// </summary>
            public const int Left = 0;

            /// <summary>
            /// The right node index.
            /// </summary>
            public const int Right = 1;
        }

        /// <summary>
        /// Represents an IfStatement indexes.
        /// </summary>
        public static class IfStatement
        {
            /// <summary>
            /// The left node index.
            /// </summary>
            public const int Condition = 0;

            /// <summary>
            /// The if node index.
            /// </summary>
            public const int TrueValue = 1;

            /// <summary>
            /// The else node index.
            /// </summary>
            public const int FalseValue = 2;
        }

        /// <summary>
        /// Represents an Operation indexes.
        /// </summary>
        public static class Operation
        {
            /// <summary>
            /// The left node index.
            /// </summary>
            public const int LeftHandSide = 0;

            /// <summary>
            /// The right node index.
            /// </summary>
            public const int RightHandSide = 1;
        }

        /// <summary>
        /// Represents an UnaryStatement indexes.
        /// </summary>
        public static class UnaryStatement
        {
            /// <summary>
            /// The value node index.
            /// </summary>
            public const int Value = 0;
        }
    }
}
