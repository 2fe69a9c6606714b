using System;
using System.Collections.Generic;

namespace Renlerio.CalcEngine.Formulas
{
    /// <summary>
    /// One node of a parsed formula.
    /// </summary>
    public class FormulaNode
    {
        public FormulaNode(FormulaNodeType nodeType, string token, (int startIndex, int length) span, params FormulaNode[] children)
            : this(nodeType, token, false, false, span, children)
        {
        }

        public FormulaNode(FormulaNodeType nodeType, string token, bool isAggregateFunction, bool isAggregateArgument,
            (int startIndex, int length) span, params FormulaNode[] children)
        {
            NodeType = nodeType;
            Token = token;
            IsAggregateFunction = isAggregateFunction;
            IsAggregateArgument = isAggregateArgument;
            Children = new List<FormulaNode>(children);
        }

        public FormulaNode(FormulaNodeType nodeType, string token, Type valueType, (int startIndex, int length) span)
            : this(nodeType, token, false, false, span)
        {
            ValueType = valueType;
        }

        public FormulaNodeType NodeType { get; }

        public string Token { get; }

        /// <summary>
        /// The type of a constant or an empty argument.
        /// </summary>
        public Type ValueType { get; set; }

        public bool IsAggregateFunction { get; }

        /// <summary>
        /// True for an argument whose whole set an aggregate function takes.
        /// </summary>
        public bool IsAggregateArgument { get; }

        public List<FormulaNode> Children { get; }

        public override string ToString() => Token;
    }
}
