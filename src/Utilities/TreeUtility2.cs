/*
 * Walks a tree depth-first, visiting each node before its children, which a caller function
 * supplies. The visitor's return value for a node becomes the recursive data passed to that node's
 * children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.CalcEngine.Utilities
{
	
	public static class TreeUtility2
	{
		private const int DefaultMaxDepth = 10;

		public static void Visit<TNode>( TNode node, Func<TNode, IEnumerable<TNode>> getChildren, ITreeVisitor2<TNode> visitor, object recursiveData = null, int maxDepth = DefaultMaxDepth ) where TNode : class
		{
			if( node == null )
			{
				throw new ArgumentNullException( nameof( node ) );
			}
			if( getChildren == null )
			{
				throw new ArgumentNullException( nameof( getChildren ) );
			}
			// The root gets depth 0, no parent, child index -1 and counts as a last child.
			VisitRecursive( node, null, getChildren, visitor, 0, -1, true, recursiveData, maxDepth );
		}

		private static void VisitRecursive<TNode>( TNode node, TNode nodeParent, Func<TNode, IEnumerable<TNode>> getChildren, ITreeVisitor2<TNode> visitor, int depth, int childIndex, bool isLastChild, object recursiveData, int maxDepth ) where TNode : class
		{
			// With the default limit of 10, depths 0 through 10 are visited; null children are
			// skipped.
			if( depth > maxDepth || node == null )
			{
				return;
			}
			var childRecursiveData = visitor.Visit( node, nodeParent, depth, childIndex, isLastChild, recursiveData);
			var children = getChildren( node );
			if( children != null )
			{
				// Listed once so the count can mark the last child.
				var childList = children.ToList();
				var childCount = childList.Count;
				for( var i = 0; i < childCount; i++ )
				{
					var child = childList[ i ];
					VisitRecursive( child, node, getChildren, visitor, depth + 1, i, i == childCount - 1, childRecursiveData, maxDepth );
				}
			}
		}
	}
}
