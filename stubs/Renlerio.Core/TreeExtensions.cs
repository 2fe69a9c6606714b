// Stand-in for Renlerio.Core.Trees, part of the maker's own library that is not available here: the
// Print and Where tree extensions that the parser and the sample input generator call.
using System;
using System.Collections.Generic;
using System.Text;

namespace Renlerio.Core.Trees
{
    /// <summary>
    /// Extensions over any tree given by its root and a function that lists a node's children.
    /// </summary>
    public static class TreeExtensions
    {
        /// <summary>
        /// One line a node, its ToString(), indented two spaces a level.
        /// </summary>
        public static string Print<T>(this T root, Func<T, IEnumerable<T>> getChildren)
        {
            var text = new StringBuilder();
            Print(root, getChildren, 0, text);
            return text.ToString();
        }

        /// <summary>
        /// The nodes from the root down to maxDepth (the root is depth 0) that match the predicate,
        /// parents before their children.
        /// </summary>
        public static IEnumerable<T> Where<T>(this T root, Func<T, IEnumerable<T>> getChildren, Func<T, bool> predicate, int maxDepth)
        {
            var found = new List<T>();
            Collect(root, getChildren, predicate, 0, maxDepth, found);
            return found;
        }

        private static void Print<T>(T node, Func<T, IEnumerable<T>> getChildren, int depth, StringBuilder text)
        {
            if (node == null)
            {
                return;
            }

            text.Append(' ', depth * 2).AppendLine(node.ToString());
            foreach (var child in getChildren(node) ?? Array.Empty<T>())
            {
                Print(child, getChildren, depth + 1, text);
            }
        }

        private static void Collect<T>(T node, Func<T, IEnumerable<T>> getChildren, Func<T, bool> predicate, int depth, int maxDepth, List<T> found)
        {
            if (node == null || depth > maxDepth)
            {
                return;
            }

            if (predicate(node))
            {
                found.Add(node);
            }

            foreach (var child in getChildren(node) ?? Array.Empty<T>())
            {
                Collect(child, getChildren, predicate, depth + 1, maxDepth, found);
            }
        }
    }
}
