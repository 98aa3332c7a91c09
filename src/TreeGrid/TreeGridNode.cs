using System.ComponentModel;
using System.Windows.Forms;

namespace Renmeza.Controls.TreeGrid
{
    /// <summary>
    /// A grid row that holds child nodes. The children keep their cells while the node is
    /// collapsed and are put back into the grid, under it, when it is expanded.
    /// </summary>
    public class TreeGridNode : DataGridViewRow
    {
        private TreeGridNodeCollection mNodes;
        private bool mIsExpanded;

        internal TreeGridView mGrid;
        internal TreeGridNode mParent;
        internal bool mIsRoot;
        private bool mReplacingCell;

        public TreeGridNode()
        {
            mNodes = new TreeGridNodeCollection(this);
            this.Cells.CollectionChanged += Cells_CollectionChanged;
        }

        /// <summary>
        /// Mono's cell collection inserts a cell given through its indexer instead of replacing
        /// the one at that index; the cell it pushed along is removed so the new one replaces it.
        /// </summary>
        private void Cells_CollectionChanged(object sender, CollectionChangeEventArgs e)
        {
            if (mReplacingCell || e.Action != CollectionChangeAction.Add || mGrid == null || this.Cells.Count <= mGrid.Columns.Count)
                return;
            mReplacingCell = true;
            this.Cells.RemoveAt(this.Cells.IndexOf((DataGridViewCell)e.Element) + 1);
            mReplacingCell = false;
        }

        public TreeGridNodeCollection Nodes
        {
            get { return mNodes; }
        }

        public bool HasChildren
        {
            get { return mNodes.Count > 0; }
        }

        /// <summary>
        /// True while the node is a row of the grid.
        /// </summary>
        public bool IsSited
        {
            get { return this.DataGridView != null; }
        }

        /// <summary>
        /// A top-level node's parent is the grid's hidden root, whose Nodes are the grid's Nodes.
        /// </summary>
        public TreeGridNode Parent
        {
            get { return mParent; }
        }

        public bool IsExpanded
        {
            get { return mIsExpanded; }
        }

        public int Level
        {
            get { return mParent == null || mParent.mIsRoot ? 0 : mParent.Level + 1; }
        }

        public void Expand()
        {
            if (mIsExpanded)
                return;
            mIsExpanded = true;
            if (IsSited)
            {
                int Index = this.Index + 1;
                foreach (TreeGridNode Child in mNodes)
                {
                    Index = Child.SiteAt(Index);
                }
            }
        }

        public void Collapse()
        {
            if (!mIsExpanded)
                return;
            foreach (TreeGridNode Child in mNodes)
            {
                Child.Unsite();
            }
            mIsExpanded = false;
        }

        /// <summary>
        /// Puts this node, and the children of every expanded node under it, into the grid from
        /// row Index on. Returns the row index after the last one added.
        /// </summary>
        internal int SiteAt(int Index)
        {
            mGrid.GridRows.Insert(Index++, this);
            if (mIsExpanded)
            {
                foreach (TreeGridNode Child in mNodes)
                {
                    Index = Child.SiteAt(Index);
                }
            }
            return Index;
        }

        internal void Unsite()
        {
            foreach (TreeGridNode Child in mNodes)
            {
                Child.Unsite();
            }
            if (IsSited)
            {
                mGrid.GridRows.Remove(this);
            }
        }

        /// <summary>
        /// The index of the grid row after this node and its visible descendants.
        /// </summary>
        internal int IndexAfter()
        {
            int Index = this.Index + 1;
            if (mIsExpanded)
            {
                foreach (TreeGridNode Child in mNodes)
                {
                    if (Child.IsSited)
                        Index = Child.IndexAfter();
                }
            }
            return Index;
        }
    }
}
