/*
 * Unit checks of helper code: a depth-limited tree walk, rounding at a number of decimals, sign
 * copying, taking characters from either end of a string, optional-argument wrappers, and the
 * counting, summing and indexing rules of the aggregate functions. The tree test drives
 * TreeUtility2.Visit with a visitor whose return value becomes the recursiveData passed to that
 * node's children, so each recorded line carries its path from the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.CalcEngine.Extensions;
using Renlerio.CalcEngine.Formulas.FunctionImplementations;
using Renlerio.CalcEngine.Formulas.Helpers;
using Renlerio.CalcEngine.Exceptions;
using Renlerio.CalcEngine.Utilities;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class HelperTests
    {
        private class Node
        {
            public Node(string name, params Node[] children)
            {
                Name = name;
                Children = children;
            }

            public string Name { get; }

            public Node[] Children { get; }
        }

        private class Recorder : ITreeVisitor2<Node>
        {
            public List<string> Visits { get; } = new List<string>();

            /// <summary>
            /// Returns the path so far plus this node's name and a slash. The walk hands that
            /// string to the node's children, which is why each line starts with its ancestors.
            /// </summary>
            public object Visit(Node node, Node nodeParent, int depth, int childIndex, bool isLastChild, object recursiveData)
            {
                Visits.Add($"{recursiveData}{node.Name} parent={nodeParent?.Name} depth={depth} index={childIndex} last={isLastChild}");
                return $"{recursiveData}{node.Name}/";
            }
        }

        [Fact]
        public void TreeUtility2_visits_each_node_with_its_place_down_to_maxDepth()
        {
            var tree = new Node("a", new Node("b", new Node("d", new Node("e"))), new Node("c"));
            var recorder = new Recorder();

            // With maxDepth 2, e at depth 3 is never visited. The root has no parent, has index -1
            // and counts as last, while c, the second child of a, has index 1 and is last.
            TreeUtility2.Visit(tree, n => n.Children, recorder, maxDepth: 2);

            Assert.Equal(new[]
            {
                "a parent= depth=0 index=-1 last=True",
                "a/b parent=a depth=1 index=0 last=False",
                "a/b/d parent=b depth=2 index=0 last=True",
                "a/c parent=a depth=1 index=1 last=True",
            }, recorder.Visits);
            Assert.Throws<ArgumentNullException>(() => TreeUtility2.Visit<Node>(null, n => n.Children, recorder));
        }

        [Fact]
        public void MathExtended_rounds_at_decimals_copies_signs_and_compares_minutes()
        {
            Assert.Equal(2.56m, MathExtended.Floor(2.567m, 2));
            Assert.Equal(2.56, MathExtended.Floor(2.567, 2), 10);
            Assert.Equal(2.57m, MathExtended.Ceiling(2.561m, 2));
            Assert.Equal(2.57, MathExtended.Ceiling(2.561, 2), 10);
            Assert.Equal(-3.0, MathExtended.CopySign(3, -1));
            // A zero sign source still gives a negative result, so zero counts as negative here.
            Assert.Equal(-3.0, MathExtended.CopySign(3, 0));
            Assert.Equal(3.0, MathExtended.CopySign(-3, 2));
            // The one-minute limit lies between a difference of 0.0006 and one of 0.0007 in these
            // units.
            Assert.True(MathExtended.IsWithin1Minute(1.0, 1.0006));
            Assert.False(MathExtended.IsWithin1Minute(1.0, 1.0007));
        }

        [Fact]
        public void StringExtended_takes_characters_from_either_end()
        {
            Assert.Equal("ab", StringExtended.Left("abcdef", 2));
            Assert.Equal("a", StringExtended.Left("abcdef"));
            Assert.Equal("ef", StringExtended.Right("abcdef", 2));
            Assert.Equal("f", StringExtended.Right("abcdef"));
            // Asking for more characters than the string holds throws instead of returning the
            // whole string.
            Assert.Throws<ArgumentOutOfRangeException>(() => StringExtended.Left("ab", 3));
        }

        [Fact]
        public void ExtentionsForOptional_wrap_a_value_as_a_given_argument()
        {
            Assert.Equal((true, "x"), ("x".Optional().HasValue, "x".Optional().Value));
            Assert.Equal((true, 1.5), (1.5.Optional().HasValue, 1.5.Optional().Value));
            Assert.Equal((true, true), (true.Optional().HasValue, true.Optional().Value));
            Assert.False(Optional<double>.Empty.HasValue);
        }

        [Fact]
        public void AggregateFunctions_count_sum_and_index_by_their_rules()
        {
            Assert.Equal(2.0, AggregateFunctions.CountIf(new object[] { "a", "b", "a" }, v => (string)v == "a"));
            Assert.Equal(0.0, AggregateFunctions.CountIf(new object[0], v => true));
            Assert.Equal(4.0, AggregateFunctions.SumIf(new[] { 1.0, 6.0, 3.0 }, v => v < 5));
            // With a separate sum range, the predicate picks positions in the first array and the
            // values at the same positions in the second array are added. Here "a" sits at 0 and
            // 2, giving 1+3=4. Arrays of different lengths throw.
            Assert.Equal(4.0, AggregateFunctions.SumIf(new object[] { "a", "b", "a" }, v => (string)v == "a", new[] { 1.0, 2.0, 3.0 }));
            Assert.Throws<InvalidOperationException>(() => AggregateFunctions.SumIf(new object[] { "a" }, v => true, new[] { 1.0, 2.0 }));

            var values = new[] { 10.0, 20.0, 30.0 };
            // Positions are 1-based and fractional positions truncate, so 2.9 picks 20. Position 0
            // still gives the first value, while 4, past the end, and -1 throw
            // FunctionArgumentIndexOutOfRangeException.
            Assert.Equal(new[] { 10.0, 10.0, 20.0, 30.0 }, new[] { 0, 1, 2.9, 3 }.Select(i => AggregateFunctions.Index(values, 1, i)));
            Assert.Equal("b", AggregateFunctions.Index(new[] { "a", "b" }, 1, 2));
            Assert.Throws<FunctionArgumentIndexOutOfRangeException>(() => AggregateFunctions.Index(values, 1, 4));
            Assert.Throws<FunctionArgumentIndexOutOfRangeException>(() => AggregateFunctions.Index(new[] { "a" }, 1, -1));
        }
    }
}
