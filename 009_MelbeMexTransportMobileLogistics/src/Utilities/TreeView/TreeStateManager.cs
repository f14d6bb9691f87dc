/*
 * Turns a flat list of items, each pointing to its parent by key, into a tree of TreeNodeInfo
 * nodes, and flattens or walks such trees again. GetTree recursively picks the items whose parent
 * key equals the current root key, so by default the top-level items are those whose parent key is
 * the key type's default, such as null or 0. SetChildrenVisible relies on FlatenTreeNodes to reach
 * every descendant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities.TreeView
{
    static public class TreeStateManager
    {
        public static LinkedList<TreeNodeInfo<T>> GetTree<T, TKey>(IEnumerable<T> flatList,
                                                                   Func<T, TKey> IdSelector,
                                                                   Func<T, TKey> ParentKeySelector,
                                                                   int level = 0,
                                                                   TKey rootKey = default (TKey),
                                                                   TreeNodeInfo<T> parentNode = null) where T : class
        {
            // Each level rescans the whole flat list, and the parent keys must not form a cycle or
            // the recursion never ends. For int-keyed items {1, parent 0}, {2, parent 1} and {3,
            // parent 1}, node 1 sits at level 0 and nodes 2 and 3 become its children at level 1.
            return new
                LinkedList<TreeNodeInfo<T>>(
                    flatList
                        .Where(n => EqualityComparer<TKey>.Default.Equals(ParentKeySelector(n), rootKey))
                        .Select(n =>
                            {
                                var node = new TreeNodeInfo<T>
                                    {
                                        Id = n,
                                        Level = level,
                                        Visible = true,
                                        ParentNode = parentNode
                                    };
                                node.Children =
                                    GetTree(
                                        flatList, IdSelector,
                                        ParentKeySelector,
                                        level + 1, IdSelector(n),
                                        parentNode: node
                                        );
                                return node;
                            })
                    );
        }

        public static IEnumerable<T> FlatenTree<T, TKey>(IEnumerable<TreeNodeInfo<T>> tree) where T : class
        {
            // Yields the top-level items first and then all their descendants; Union drops items
            // that repeat.
            return tree.Select(n => n.Id).Union(tree.SelectMany(n => FlatenTree<T, TKey>(n.Children)));
        }

        public static IEnumerable<TreeNodeInfo<T>> FlatenTreeNodes<T>(IEnumerable<TreeNodeInfo<T>> tree) where T : class
        {
            // Lists descendants before the nodes of the current level; Union drops nodes that
            // repeat.
            return tree.SelectMany(c => FlatenTreeNodes(c.Children)).Union(tree);
        }

        /// <summary>
        /// Depth-first pre-order walk: each node is appended before its children, and a null tree
        /// adds nothing.
        /// </summary>
        public static void TraverseTree<T>(List<TreeNodeInfo<T>> list, IEnumerable<TreeNodeInfo<T>> tree)
            where T : class
        {
            if (tree != null)
            {
                foreach (var node in tree)
                {
                    list.Add(node);

                    TraverseTree(list, node.Children);
                }
            }
        }

        /// <summary>
        /// Changes only the descendants, not the node itself.
        /// </summary>
        public static void SetChildrenVisible<T>(this TreeNodeInfo<T> node, bool visible) where T : class
        {
            foreach (var child in FlatenTreeNodes(node.Children))
                child.Visible = visible;
        }
    }
}
