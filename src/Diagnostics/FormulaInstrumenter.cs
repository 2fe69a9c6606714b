/*
 * Builds a tree of formula evaluation steps from a flat series of Trace calls, each giving a token
 * and its depth. Trace runs the step's block, times it, writes indented entry and exit lines to
 * Spew, and passes a node to AddDiagnosticNode. A parent's block finishes after its children's
 * blocks, so nodes arrive deepest first. _currentNodes keeps one list of finished nodes for each
 * open level. When a shallower node arrives, it takes the top list as its children. The last node
 * to take children becomes DiagnosticTree.Root.
 */
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Extensions;
using Renlerio.CalcEngine.Formulas.Helpers;
using Renlerio.CalcEngine.Formulas.Parsing.Indexes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Renlerio.CalcEngine.Diagnostics
{
    public class FormulaInstrumenter : IFormulaInstrumenter
    {
        public FormulaInstrumenter()
        {
            DiagnosticTree = new DiagnosticFormulaTree ();
            _currentNodes = new Stack<List<DiagnosticFormulaNode>> ();
            _currentTreeLevel = 0;
        }

        #region Public API

        public DiagnosticFormulaTree DiagnosticTree { get; }

        /// <summary>
        /// treeLevel must be the caller's nesting depth, because the tree's shape comes entirely
        /// from it. The value returned is block's raw result.
        /// </summary>
        public T Trace<T>(ConfigData data, String token, Int32 treeLevel, Func<T> block)
        {
            Spew.WriteLine(() =>
                "[calc] " + "  |".Repeat(treeLevel)
                + "  /-[ " + token + " ]"
            );

            Stopwatch sw = Stopwatch.StartNew();
            var result = block();
            sw.Stop();

            Spew.WriteLine(() =>
                "[calc] " + "  |".Repeat(treeLevel)
                + "  \\--> " + FormatValue<T>(result)
            );

            // The node stores a normalized copy of the result for diagnostics; the caller still
            // gets the value block produced.
            DiagnosticFormulaNode node =
                    new ()
                    {
                        Token = token,
                        Result = DiagnosticValueNormalizer.Normalize(result),
                        ElapsedTicks = sw.ElapsedTicks
                    };
            AddDiagnosticNode (node, treeLevel);

            return result;
        }

        #endregion

        #region Utilities

        private void AddDiagnosticNode (DiagnosticFormulaNode node, Int32 treeLevel)
        {
            // A bool stays as it is; a double near zero counts as false and any other double as
            // true. Any other value goes through an unboxing cast, so it must be a boxed bool.
            bool ResultToBool (Object result) => result switch
            {
                Boolean    b               => b,
                Double     d when d.IsNearZero() => false,
                Double     d               => true,
                _                          => (Boolean)result
            };

            // Trace of IF(c, x, y) when c is false: c at level 1 pushes [c], x is skipped, y at
            // level 1 joins [c, y], and IF at level 0 pops [c, y] as its children and becomes
            // Root.
            if (treeLevel < _currentTreeLevel)                      // Current node found a child or descendant at deeper level
            {
                node.Children = _currentNodes.Pop();
                // Each node that takes children overwrites Root, so the outermost node is Root at
                // the end. When an IF condition is false, only the false branch was traced. A null
                // node is then inserted in the true-value slot so the children stay at their fixed
                // indexes.
                DiagnosticTree.Root = node;

                // Special case
                if ((node.Token.ToUpperInvariant() == "IF") && !ResultToBool (node.Children[TreeIndexes.IfStatement.Condition].Result))
                    node.Children.Insert(TreeIndexes.IfStatement.TrueValue, DiagnosticFormulaNode.NullNode);

                // With no enclosing level left, the node opens a new top list. Otherwise it joins
                // the list of its own level as a sibling.
                if (!_currentNodes.Any())       // Sibling of root
                    _currentNodes.Push(new List<DiagnosticFormulaNode> { node });
                else
                    _currentNodes.Peek().Add (node);
                _currentTreeLevel = treeLevel;
            }
            else if (treeLevel > _currentTreeLevel)                 // Push one or more descendant levels
            {
                // If the depth jumps by more than one, for example from 0 to 3, empty lists are
                // pushed for levels 1 and 2 so each level has its own list.
                for (Int32 i = 1; i < (treeLevel - _currentTreeLevel); i++)
                    _currentNodes.Push (new List<DiagnosticFormulaNode>());
                _currentNodes.Push (new List<DiagnosticFormulaNode> { node });
                _currentTreeLevel = treeLevel;
            }
            else if (_currentNodes.Count > 0)
                _currentNodes.Peek().Add (node);
            else                                                    // A lone token is the root
            {
                // A first node at the starting depth becomes the root until a node taking children
                // replaces it.
                _currentNodes.Push(new List<DiagnosticFormulaNode> { node });
                DiagnosticTree.Root = node;
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Holds one list per open level, with the deepest level on top. _currentTreeLevel is the
        /// depth of that top list.
        /// </summary>
        private readonly Stack<List<DiagnosticFormulaNode>> _currentNodes;
        private Int32 _currentTreeLevel;

        #endregion

        #region Formatting

        /// <summary>
        /// Arrays of double, int or string are formatted element by element in brackets, for
        /// example [1, 2]. Null gives "(null)", and any other value goes through Convert.ToString.
        /// </summary>
        internal static string FormatValue<T>(object val)
        {
            return val == null ? "(null)"
                   : val is double[] doubleArray ? FormatArray<T>(doubleArray.Cast<object>())
                   : val is int[] intArray ? FormatArray<T>(intArray.Cast<object>())
                   : val is string[] stringArray ? FormatArray<T>(stringArray.Cast<object>())
                   : Convert.ToString(val);
        }

        internal static string FormatArray<T>(IEnumerable<object> array)
        {
            return "[" + string.Join(", ", array.Select(FormatValue<T>)) + "]";
        }
        #endregion
    }
}
