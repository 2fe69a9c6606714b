namespace Renlerio.CalcEngine.Utilities
{
    /// <summary>
    /// Visitor pattern for tree hierarchies that provide a single information.
    /// </summary>
    /// <typeparam name="TNode">The type of the node.</typeparam>
    public interface ITreeVisitor2<in TNode>  where TNode : class
    {
        /// <summary>
        /// Visit the specified node.
        /// </summary>
        /// <param name="node">Current node.</param>
        /// <param name="nodeParent">Parent node.</param>
        /// <param name="depth">Depth of node.</param>
        /// <param name="childIndex">Node's index on its parent's children.</param>
        /// <param name="isLastChild">True if child index at of last index of parent children.</param>
        /// <param name="recursiveData">Recursive data.</param>
        /// <returns>Recursion data.</returns>
        object Visit(TNode node, TNode nodeParent, int depth, int childIndex, bool isLastChild, object recursiveData);
    }

}
