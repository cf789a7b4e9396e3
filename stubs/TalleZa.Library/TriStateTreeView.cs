// Stand-in for TriStateTreeView of the maker's control library TalleZa.Library.Windows.Controls
// (not available): a TreeView with tri-state check boxes drawn as state images, owner-drawn labels
// and multi-selection, written from the way SolutionTreeView and ProjectNode use it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace TalleZa.Library.Windows.Controls
{
    /// <summary>
    ///     A TreeView whose nodes carry a check box as state image: 0 unchecked, 1 checked,
    ///     2 indeterminate. A node's Checked follows its state image (true only for checked).
    ///     Several nodes can be selected with Ctrl and Shift clicks.
    /// </summary>
    public class TriStateTreeView : TreeView
    {
        private const int StateUnchecked = 0;
        private const int StateChecked = 1;
        private const int StateIndeterminate = 2;

        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int MK_SHIFT = 0x0004;
        private const int MK_CONTROL = 0x0008;

        private readonly List<TreeNode> selectedNodes = new List<TreeNode>();
        /// <summary>Where a Shift click's range starts.</summary>
        private TreeNode anchorNode;
        /// <summary>The node whose selection the last click set; the TreeView's own select of it is not a new selection.</summary>
        private TreeNode mouseNode;
        /// <summary>Set while this class itself changes a node's Checked.</summary>
        private bool settingChecked;
        /// <summary>Set while this class itself changes SelectedNode.</summary>
        private bool settingSelected;

        /// <summary>
        ///     Creates the tree with its check box images, label owner drawing and AutoCheckChildren on.
        /// </summary>
        public TriStateTreeView()
        {
            this.AutoCheckChildren = true;
            this.DrawMode = TreeViewDrawMode.OwnerDrawText;
            this.StateImageList = new ImageList();
            this.StateImageList.ColorDepth = ColorDepth.Depth32Bit;
            this.StateImageList.ImageSize = new Size(16, 16);
            foreach (CheckBoxState state in new[] { CheckBoxState.UncheckedNormal, CheckBoxState.CheckedNormal, CheckBoxState.MixedNormal })
            {
                Bitmap image = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(image))
                {
                    CheckBoxRenderer.DrawCheckBox(g, new Point(1, 1), state);
                }
                this.StateImageList.Images.Add(image);
            }
        }

        #region properties
        /// <summary>
        ///     The state image index of a checked node.
        /// </summary>
        public int StateCheckBoxChecked
        {
            get { return StateChecked; }
        }

        /// <summary>
        ///     When on (the default), a check change also gives the node's descendants its state and
        ///     re-derives its ancestors from their children.
        /// </summary>
        public bool AutoCheckChildren { get; set; }

        /// <summary>
        ///     The selected nodes, in the order they were selected (the live list).
        /// </summary>
        public List<TreeNode> SelectedNodes
        {
            get { return this.selectedNodes; }
        }
        #endregion

        #region check state
        /// <summary>
        ///     Sets the node's check box; with AutoCheckChildren its descendants take the state
        ///     (unless it is Indeterminate) and its ancestors are re-derived.
        /// </summary>
        public void SetNodeCheckState(TreeNode node, CheckState state)
        {
            this.ChangeCheckState(node, state, TreeViewAction.Unknown);
        }

        /// <summary>
        ///     Re-derives the check boxes of the node's ancestors from their children: checked or
        ///     unchecked when all children are, indeterminate otherwise.
        /// </summary>
        public void UpdateToChecked(TreeNode node)
        {
            this.UpdateAncestors(node, TreeViewAction.Unknown);
        }

        /// <summary>
        ///     Asked before every change of a node's state image; returning false keeps the old image.
        /// </summary>
        protected virtual bool OnBeforTriStateImageSet(TreeNode node, TreeViewAction action, int stateImageIndex)
        {
            return true;
        }

        /// <summary>
        ///     A change of TreeNode.Checked from outside is first put to OnBeforTriStateImageSet.
        /// </summary>
        protected override void OnBeforeCheck(TreeViewCancelEventArgs e)
        {
            base.OnBeforeCheck(e);
            if (!this.settingChecked && !e.Cancel)
                e.Cancel = !this.OnBeforTriStateImageSet(e.Node, e.Action, e.Node.Checked ? StateUnchecked : StateChecked);
        }

        /// <summary>
        ///     A change of TreeNode.Checked from outside sets the check box as SetNodeCheckState does.
        /// </summary>
        protected override void OnAfterCheck(TreeViewEventArgs e)
        {
            base.OnAfterCheck(e);
            if (!this.settingChecked)
                this.ChangeCheckState(e.Node, e.Node.Checked ? CheckState.Checked : CheckState.Unchecked, e.Action);
        }

        private void ChangeCheckState(TreeNode node, CheckState state, TreeViewAction action)
        {
            int index = state == CheckState.Checked ? StateChecked : state == CheckState.Indeterminate ? StateIndeterminate : StateUnchecked;
            this.SetStateImage(node, index, action);
            if (this.AutoCheckChildren)
            {
                if (state != CheckState.Indeterminate)
                    this.SetDescendants(node, index, action);
                this.UpdateAncestors(node, action);
            }
        }

        private void SetDescendants(TreeNode node, int index, TreeViewAction action)
        {
            foreach (TreeNode child in node.Nodes)
            {
                this.SetStateImage(child, index, action);
                this.SetDescendants(child, index, action);
            }
        }

        private void UpdateAncestors(TreeNode node, TreeViewAction action)
        {
            for (TreeNode parent = node.Parent; parent != null; parent = parent.Parent)
            {
                int index = -1;
                foreach (TreeNode child in parent.Nodes)
                {
                    int childIndex = Math.Max(child.StateImageIndex, StateUnchecked);
                    if (index == -1)
                        index = childIndex;
                    else if (index != childIndex)
                    {
                        index = StateIndeterminate;
                        break;
                    }
                }
                this.SetStateImage(parent, index, action);
            }
        }

        /// <summary>
        ///     Changes the node's state image if OnBeforTriStateImageSet allows it, keeping Checked
        ///     in step (Checked first: on Windows it also writes the state image).
        /// </summary>
        private void SetStateImage(TreeNode node, int index, TreeViewAction action)
        {
            if (node.StateImageIndex == index || !this.OnBeforTriStateImageSet(node, action, index))
                return;

            bool isChecked = index == StateChecked;
            if (node.Checked != isChecked)
            {
                this.settingChecked = true;
                try
                {
                    node.Checked = isChecked;
                }
                finally
                {
                    this.settingChecked = false;
                }
            }
            node.StateImageIndex = index;
        }
        #endregion

        #region selection
        /// <summary>
        ///     A copy of the selected nodes.
        /// </summary>
        public List<TreeNode> SelectedNodesNow()
        {
            return new List<TreeNode>(this.selectedNodes);
        }

        /// <summary>
        ///     Makes node the only selected node (and the TreeView's SelectedNode).
        /// </summary>
        public void SetNodeSelected(TreeNode node)
        {
            this.selectedNodes.Clear();
            this.selectedNodes.Add(node);
            this.anchorNode = node;
            this.SetSelectedNodeQuietly(node);
            this.Invalidate();
        }

        /// <summary>
        ///     Selects nothing (SelectedNode becomes null too).
        /// </summary>
        public void ClearAllSelectedNodes()
        {
            this.selectedNodes.Clear();
            this.anchorNode = null;
            this.SetSelectedNodeQuietly(null);
            this.Invalidate();
        }

        /// <summary>
        ///     Removes the node's children, dropping them from the selection (the other selected
        ///     nodes stay selected).
        /// </summary>
        public void ClearChildNodes(TreeNode node)
        {
            this.Deselect(delegate(TreeNode n) { return n != node && IsWithin(n, node); });
            this.RemoveQuietly(node.Nodes.Clear);
        }

        /// <summary>
        ///     Removes the node from the tree, dropping it and its descendants from the selection
        ///     (the other selected nodes stay selected).
        /// </summary>
        public void RemoveNode(TreeNode node)
        {
            this.Deselect(delegate(TreeNode n) { return IsWithin(n, node); });
            this.RemoveQuietly(node.Remove);
        }

        /// <summary>
        ///     A selection the TreeView makes itself (keyboard, code setting SelectedNode) selects that
        ///     node only; the one a click has already handled is left as the click set it.
        /// </summary>
        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            if (!this.settingSelected && !(e.Action == TreeViewAction.ByMouse && e.Node == this.mouseNode))
            {
                this.selectedNodes.Clear();
                if (e.Node != null)
                    this.selectedNodes.Add(e.Node);
                this.anchorNode = e.Node;
                this.Invalidate();
            }
            base.OnAfterSelect(e);
        }

        /// <summary>
        ///     A left click on a check box toggles it (indeterminate becomes checked) and does nothing
        ///     else; a click on a node's image or label selects it: alone, added or removed with Ctrl,
        ///     as the range from the last clicked node with Shift. A right click on a node outside the
        ///     selection selects that node only; inside, it keeps the selection. The key state comes
        ///     from the message (MK_CONTROL, MK_SHIFT).
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_LBUTTONDBLCLK || m.Msg == WM_RBUTTONDOWN)
            {
                int lParam = (int)m.LParam.ToInt64();
                TreeViewHitTestInfo hit = this.HitTest((short)(lParam & 0xFFFF), (short)(lParam >> 16));
                if (hit.Node != null && m.Msg != WM_RBUTTONDOWN && hit.Location == TreeViewHitTestLocations.StateImage)
                {
                    this.Focus();
                    this.ChangeCheckState(hit.Node, hit.Node.StateImageIndex == StateChecked ? CheckState.Unchecked : CheckState.Checked, TreeViewAction.ByMouse);
                    return;
                }
                if (hit.Node != null && m.Msg != WM_LBUTTONDBLCLK &&
                    (hit.Location == TreeViewHitTestLocations.Image || hit.Location == TreeViewHitTestLocations.Label))
                    this.ClickSelect(hit.Node, (int)m.WParam.ToInt64(), m.Msg == WM_RBUTTONDOWN);
            }
            base.WndProc(ref m);
        }

        private void ClickSelect(TreeNode node, int keys, bool rightButton)
        {
            this.mouseNode = node;
            if (rightButton)
            {
                if (!this.selectedNodes.Contains(node))
                {
                    this.selectedNodes.Clear();
                    this.selectedNodes.Add(node);
                    this.anchorNode = node;
                }
                this.SetSelectedNodeQuietly(node);
            }
            else if ((keys & MK_CONTROL) != 0)
            {
                if (!this.selectedNodes.Remove(node))
                    this.selectedNodes.Add(node);
                this.anchorNode = node;
            }
            else if ((keys & MK_SHIFT) != 0 && this.anchorNode != null && this.anchorNode.TreeView == this)
            {
                this.selectedNodes.Clear();
                bool down = this.anchorNode.Bounds.Y <= node.Bounds.Y;
                for (TreeNode n = this.anchorNode; n != null; n = down ? n.NextVisibleNode : n.PrevVisibleNode)
                {
                    this.selectedNodes.Add(n);
                    if (n == node)
                        break;
                }
            }
            else
            {
                this.selectedNodes.Clear();
                this.selectedNodes.Add(node);
                this.anchorNode = node;
            }
            this.Invalidate();
        }

        private void SetSelectedNodeQuietly(TreeNode node)
        {
            this.settingSelected = true;
            try
            {
                this.SelectedNode = node;
            }
            finally
            {
                this.settingSelected = false;
            }
        }

        /// <summary>
        ///     Runs a removal during which the TreeView's own choice of a new SelectedNode (when the
        ///     selected node goes) leaves the remaining selection alone.
        /// </summary>
        private void RemoveQuietly(MethodInvoker remove)
        {
            this.settingSelected = true;
            try
            {
                remove();
            }
            finally
            {
                this.settingSelected = false;
            }
        }

        private void Deselect(Predicate<TreeNode> match)
        {
            this.selectedNodes.RemoveAll(match);
            if (this.anchorNode != null && match(this.anchorNode))
                this.anchorNode = null;
            if (this.mouseNode != null && match(this.mouseNode))
                this.mouseNode = null;
        }

        private static bool IsWithin(TreeNode node, TreeNode ancestor)
        {
            for (; node != null; node = node.Parent)
            {
                if (node == ancestor)
                    return true;
            }
            return false;
        }
        #endregion

        #region drawing
        /// <summary>
        ///     Draws the label (highlighted when the node is selected) and then calls OnAfterDrawNode.
        ///     A node without a state image is given the unchecked one here.
        /// </summary>
        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            base.OnDrawNode(e);
            TreeNode node = e.Node;
            if (node.StateImageIndex < 0)
                node.StateImageIndex = StateUnchecked;

            bool selected = this.selectedNodes.Contains(node);
            Color fore = selected ? SystemColors.HighlightText : node.ForeColor.IsEmpty ? this.ForeColor : node.ForeColor;
            Color back = selected ? SystemColors.Highlight : node.BackColor.IsEmpty ? this.BackColor : node.BackColor;
            using (SolidBrush brush = new SolidBrush(back))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }
            // GDI+ text, measured as Mono measures the label bounds; not trimmed.
            using (SolidBrush brush = new SolidBrush(fore))
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            {
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.None;
                e.Graphics.DrawString(node.Text, node.NodeFont ?? this.Font, brush, e.Bounds, format);
            }
            if ((e.State & TreeNodeStates.Focused) != 0)
                ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, fore, back);

            this.OnAfterDrawNode(e);
        }

        /// <summary>
        ///     Called after each node is drawn, with the same arguments.
        /// </summary>
        protected virtual void OnAfterDrawNode(DrawTreeNodeEventArgs e)
        {
        }
        #endregion
    }
}
