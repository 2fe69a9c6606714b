namespace Renlerio.CalcEngine.Formulas
{
    /// <summary>
    /// The kinds of formula nodes. The parser and the compiler name some kinds differently, so those
    /// have both names on one value.
    /// </summary>
    public enum FormulaNodeType
    {
        Constant,

        /// <summary>A property reference such as [Price].</summary>
        Property,
        Reference = Property,

        /// <summary>A function of the engine.</summary>
        Function,
        EngineFunction = Function,

        /// <summary>A binary operator such as + or &amp;.</summary>
        Operation,
        FunctionBinaryOperation = Operation,

        /// <summary>IF.</summary>
        Logic,
        ExcelIF = Logic,

        /// <summary>A function that the external function executor runs.</summary>
        ExternalFunction,
        UDFunction = ExternalFunction,

        /// <summary>An external [@name] token.</summary>
        ExternalExpression,
        Column = ExternalExpression,

        /// <summary>An external [&amp;name] token.</summary>
        ExternalIdentifier,
        Row = ExternalIdentifier,

        /// <summary>The parameter of an aggregate's criteria, __X__.</summary>
        LambdaParameter,
        IntersectionOperator = LambdaParameter,

        /// <summary>An argument left empty.</summary>
        EmptyArgument
    }
}
