using System.Collections;
using System.Collections.Generic;

namespace Renmeza.Controls.TreeGrid
{
    /// <summary>
    /// The child nodes of a node, or the top-level nodes of a grid.
    /// </summary>
    public class TreeGridNodeCollection : IEnumerable<TreeGridNode>
    {
        private List<TreeGridNode> mList;
        private TreeGridNode mOwner;

        internal TreeGridNodeCollection(TreeGridNode Owner)
        {
            mList = new List<TreeGridNode>();
            mOwner = Owner;
        }

        public int Count
        {
            get { return mList.Count; }
        }

        /// <summary>
        /// Adds a node with a cell for every column. It becomes a grid row at once when the
        /// collection is the grid's own (its owner is the hidden root) or its owner is expanded and sited.
        /// </summary>
        public TreeGridNode Add()
        {
            TreeGridNode Node = new TreeGridNode();
            Node.mGrid = mOwner.mGrid;
            Node.mParent = mOwner;
            Node.CreateCells(Node.mGrid);
            mList.Add(Node);
            if (mOwner.mIsRoot)
            {
                Node.mGrid.GridRows.Add(Node);
            }
            else if (mOwner.IsSited && mOwner.IsExpanded)
            {
                Node.SiteAt(mOwner.IndexAfter());
            }
            return Node;
        }

        public void Remove(TreeGridNode Node)
        {
            if (mList.Remove(Node))
                Node.Unsite();
        }

        public void Clear()
        {
            foreach (TreeGridNode Node in mList)
            {
                Node.Unsite();
            }
            mList.Clear();
        }

        public IEnumerator<TreeGridNode> GetEnumerator()
        {
            return mList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return mList.GetEnumerator();
        }
    }
}
