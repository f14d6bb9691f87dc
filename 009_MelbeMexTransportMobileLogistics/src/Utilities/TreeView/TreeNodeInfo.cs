using System.Collections.Generic;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Utilities.TreeView
{
    /// <summary>
    /// One node of a tree built by TreeStateManager: the item, its depth, its 1-based index
    /// among its siblings and its children. Kept in View.Tag, so it is a Java object.
    /// </summary>
    public class TreeNodeInfo<T> : Java.Lang.Object where T : class
    {
        public T Id { get; set; }
        public int Level { get; set; }
        public int Index { get; set; }
        public bool Visible { get; set; }
        public TreeNodeInfo<T> ParentNode { get; set; }
        public LinkedList<TreeNodeInfo<T>> Children { get; set; } = new LinkedList<TreeNodeInfo<T>>();

        public bool WithChildren => Children != null && Children.Count > 0;

        /// <summary>
        /// The index path from the root, for example "1.2".
        /// </summary>
        public string GetFullIndex()
        {
            return ParentNode == null ? Index.ToString() : ParentNode.GetFullIndex() + "." + Index;
        }
    }
}
