/*
 * Checks the formula parser. It covers how a formula string becomes a tree of typed nodes, and how
 * functions, references, constants and the prefixed tokens [@…] and [&…] are sorted into node
 * kinds. It also covers how Normalize tidies the text, which input is refused, and how a context's
 * parse modifier can rewrite a tree before the engine compiles it.
 */
using System;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Formulas;
using Renlerio.CalcEngine.Formulas.Parsing;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class ParserTests
    {
        [Fact]
        public void Parse_builds_function_reference_operation_and_constant_nodes_with_aggregate_flags()
        {
            // Multiplication binds tighter than addition, so + is the root, with SUM on the left
            // and [Qty]*2 on the right. Only the reference inside the aggregate function is
            // flagged as an aggregate argument.
            var root = Build.Parser().Parse("SUM([Items.Price])+[Qty]*2").Root;

            Assert.Equal((FormulaNodeType.Operation, "+"), (root.NodeType, root.Token));
            var sum = root.Children[0];
            Assert.Equal((FormulaNodeType.Function, "SUM", true), (sum.NodeType, sum.Token, sum.IsAggregateFunction));
            Assert.Equal((FormulaNodeType.Property, "[Items.Price]", true), (sum.Children[0].NodeType, sum.Children[0].Token, sum.Children[0].IsAggregateArgument));
            var product = root.Children[1];
            Assert.Equal((FormulaNodeType.Property, "[Qty]", false), (product.Children[0].NodeType, product.Children[0].Token, product.Children[0].IsAggregateArgument));
            Assert.Equal((FormulaNodeType.Constant, "2", typeof(double)), (product.Children[1].NodeType, product.Children[1].Token, product.Children[1].ValueType));
        }

        [Fact]
        public void Parse_sorts_IF_external_functions_and_tokens_into_their_kinds()
        {
            // MYFUNC, a name the engine does not provide, becomes an ExternalFunction. [@…]
            // becomes an ExternalExpression and [&…] an ExternalIdentifier. A string constant's
            // token loses its quotes.
            var root = Build.Parser().Parse("IF([@Rate]>0,MYFUNC([&Row],\"a\"),TRUE)").Root;

            Assert.Equal((FormulaNodeType.Logic, "IF"), (root.NodeType, root.Token));
            Assert.Equal(FormulaNodeType.ExternalExpression, root.Children[0].Children[0].NodeType);
            var function = root.Children[1];
            Assert.Equal((FormulaNodeType.ExternalFunction, "MYFUNC", false), (function.NodeType, function.Token, function.IsAggregateFunction));
            Assert.Equal((FormulaNodeType.ExternalIdentifier, "[&Row]"), (function.Children[0].NodeType, function.Children[0].Token));
            Assert.Equal(("a", typeof(string)), (function.Children[1].Token, function.Children[1].ValueType));
            Assert.Equal(typeof(bool), root.Children[2].ValueType);
        }

        [Fact]
        public void Normalize_tidies_spacing_and_bare_decimals_and_rejects_blank_text()
        {
            // Spaces around the parenthesis are removed and a bare .5 gains its leading zero. Dots
            // inside brackets or quotes are left alone.
            Assert.Equal("SUM(0.5)", FormulaParser.Normalize("SUM  (  .5)"));
            Assert.Equal("1.5+[A]", FormulaParser.Normalize("1.5+[A]"));
            Assert.Equal("[Items.2nd]&\"v.2\"", FormulaParser.Normalize("[Items.2nd]&\"v.2\""));
            Assert.Throws<ArgumentNullException>(() => Build.Parser().Parse("  "));
        }

        [Fact]
        public void Parse_rejects_unary_minus()
        {
            Assert.Throws<NotSupportedException>(() => Build.Parser().Parse("-[Price]"));
        }

        private class DoublingModifier : IFormulaParseModifier
        {
            /// <summary>
            /// Replaces the root's second child with the constant 3 and returns true. This needs
            /// the root to have at least two children.
            /// </summary>
            public bool ModifyFormulaTree(string formulaKey, FormulaTree formulaTree)
            {
                formulaTree.Root.Children[1] = new FormulaNode(FormulaNodeType.Constant, "3", typeof(double), (0, 1));
                return true;
            }
        }

        [Fact]
        public void The_context_parse_modifier_changes_the_tree_before_it_is_compiled()
        {
            var context = Build.OrderContext();
            context.FormulaParseModifier = new DoublingModifier();
            var engine = Build.Engine();
            engine.Initialize(context);
            var data = Build.OrderData();

            // The line totals are checked after the change, so the modifier must act on the parsed
            // tree before RecalculateAll uses the compiled formula.
            engine.RecalculateAll(data);

            Assert.Equal(30.0, data["Items"][1]["LineTotal"]);
            Assert.Equal(16.5, data["Items"][2]["LineTotal"]);
        }
    }
}
