namespace Renlerio.CalcEngine.SpecialValues
{
    /// <summary>
    /// The markers that the engine writes in place of a value.
    /// </summary>
    public enum SpecialValue
    {
        /// <summary>#ERROR!</summary>
        Error,

        /// <summary>#REF!</summary>
        Reference,

        /// <summary>#NAME?</summary>
        Name,

        /// <summary>#DIV/0!</summary>
        DivideByZero,

        /// <summary>#RECALC!</summary>
        RecalcRequired,

        /// <summary>#WAITING!</summary>
        Waiting
    }
}
