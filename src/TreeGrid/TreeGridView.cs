using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Renmeza.Controls.TreeGrid
{
    /// <summary>
    /// A DataGridView whose rows are TreeGridNodes. A node's children are rows under it while it
    /// is expanded; the user expands or collapses a node by clicking its row header.
    /// </summary>
    public class TreeGridView : DataGridView
    {
        private const int INDENT_WIDTH = 12;

        private TreeGridNode mRoot;

        public event EventHandler<TreeGridNodeEventArgs> NodeExpanded;
        public event EventHandler<TreeGridNodeEventArgs> NodeCollapsed;

        public TreeGridView()
        {
            mRoot = new TreeGridNode();
            mRoot.mGrid = this;
            mRoot.mIsRoot = true;
            mRoot.Expand();
            this.AllowUserToAddRows = false;
            this.AllowUserToDeleteRows = false;
            this.RowHeadersWidth = 44;
        }

        public TreeGridNodeCollection Nodes
        {
            get { return mRoot.Nodes; }
        }

        /// <summary>
        /// The grid's rows, walked by index: a node expanded while the rows are walked adds its
        /// children as rows, which Mono's own row collection refuses during enumeration.
        /// </summary>
        public new TreeGridRows Rows
        {
            get { return new TreeGridRows(base.Rows); }
        }

        internal DataGridViewRowCollection GridRows
        {
            get { return base.Rows; }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            HitTestInfo Hit = HitTest(e.X, e.Y);
            if (Hit.Type == DataGridViewHitTestType.RowHeader && Hit.RowIndex >= 0)
                ToggleNode(base.Rows[Hit.RowIndex] as TreeGridNode);
        }

        /// <summary>
        /// Expands a collapsed node or collapses an expanded one, as a click on its row header does.
        /// </summary>
        internal void ToggleNode(TreeGridNode Node)
        {
            if (Node == null || !Node.HasChildren)
                return;
            if (Node.IsExpanded)
            {
                Node.Collapse();
                if (NodeCollapsed != null)
                    NodeCollapsed(this, new TreeGridNodeEventArgs(Node));
            }
            else
            {
                Node.Expand();
                if (NodeExpanded != null)
                    NodeExpanded(this, new TreeGridNodeEventArgs(Node));
            }
        }

        protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
        {
            base.OnRowPostPaint(e);
            TreeGridNode Node = base.Rows[e.RowIndex] as TreeGridNode;
            if (Node == null || !this.RowHeadersVisible)
                return;
            int Left = e.RowBounds.Left + 4 + Node.Level * INDENT_WIDTH;
            int Top = e.RowBounds.Top + (e.RowBounds.Height - 9) / 2;
            if (Node.HasChildren)
            {
                e.Graphics.FillRectangle(Brushes.White, Left, Top, 8, 8);
                e.Graphics.DrawRectangle(Pens.Gray, Left, Top, 8, 8);
                e.Graphics.DrawLine(Pens.Black, Left + 2, Top + 4, Left + 6, Top + 4);
                if (!Node.IsExpanded)
                    e.Graphics.DrawLine(Pens.Black, Left + 4, Top + 2, Left + 4, Top + 6);
            }
            else if (Node.Level > 0)
            {
                e.Graphics.DrawLine(Pens.Gray, Left - 8, Top + 4, Left, Top + 4);
            }
        }
    }

    public class TreeGridRows : IEnumerable<DataGridViewRow>
    {
        private DataGridViewRowCollection mRows;

        internal TreeGridRows(DataGridViewRowCollection Rows)
        {
            mRows = Rows;
        }

        public DataGridViewRow this[int Index]
        {
            get { return mRows[Index]; }
        }

        public IEnumerator<DataGridViewRow> GetEnumerator()
        {
            for (int Index = 0; Index < mRows.Count; Index++)
            {
                yield return mRows[Index];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class TreeGridNodeEventArgs : EventArgs
    {
        public TreeGridNodeEventArgs(TreeGridNode Node)
        {
            this.Node = Node;
        }

        public TreeGridNode Node { get; private set; }
    }
}
