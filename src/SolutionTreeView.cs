/*
 * Extends a tri-state tree view with tooltips, status colors and bullet markers for nodes that
 * have a remote item. Mouse moves show each node's tooltip text, but only when settings allow it,
 * and only once per node, tracked through oldTipNode. Nodes that exist only remotely are drawn in
 * gray text, get a red bullet and cannot have their state image changed. Local-only nodes get a
 * green bullet. When the control is disabled, each node also gets a translucent white wash.
 */
using System;
using System.Windows.Forms;
using TalleZa.Library.Windows.Controls;
using System.Drawing;

namespace TalleZa.Packages.Dispatch
{
  public class SolutionTreeView : TriStateTreeView
  {
    public ToolTip toolTip;
    /// <summary>
    /// Node whose tip was last shown. It is not cleared when the mouse leaves all nodes, so
    /// returning to that same node shows no new tip.
    /// </summary>
    TreeNode oldTipNode = null;

    public SolutionTreeView() 
    {
      this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);

      // Initialize the ToolTip.
      this.toolTip = new ToolTip();
      this.toolTip.InitialDelay = 1000;
      this.toolTip.ReshowDelay = 0;
      this.toolTip.ShowAlways = true;  
      this.toolTip.UseAnimation = true;
      this.MouseMove += new MouseEventHandler(SolutionTreeView_MouseMove);
    }

    protected void SolutionTreeView_MouseMove(object sender, MouseEventArgs e)
    {
      // Tips stay off until settings are loaded and the option is on.
      if (Stons.Settings == null || !Stons.Settings.ShowRemoteItemToolTips)
        return;

      TreeNode node = this.GetNodeAt(e.X, e.Y);
      if (node != null && !string.IsNullOrEmpty(node.ToolTipText))
      {
        // The tip is shown again only when the mouse reaches another node.
        if (node != oldTipNode)
        {
          oldTipNode = node;
          if (toolTip != null && toolTip.Active == true)
            toolTip.Active = false;

          // Reactivated before the tip is shown: Mono's ToolTip shows nothing while inactive and
          // hides its tip when it is reactivated.
          toolTip.Active = true;
          // The tip is placed 10 px right of and 20 px below the cursor so the cursor does not
          // cover it, and stays for the tooltip's usual time.
          toolTip.Show(node.ToolTipText, this, e.X + 10, e.Y + 20, toolTip.AutoPopDelay);
        }
      }
    }
 
    protected override void OnDrawNode(DrawTreeNodeEventArgs e) {

      ProjectItemNode node = null; 
      if (e.Node is ProjectItemNode) {
        node = (ProjectItemNode)e.Node;
        // The color is assigned only when it differs. It is never set back here if the status
        // later changes.
        if (node.RemoteItem != null && node.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally && e.Node.ForeColor != SystemColors.GrayText) {
          e.Node.ForeColor = SystemColors.GrayText;
        }
      }

   		base.OnDrawNode(e);
    }

    protected override void OnAfterDrawNode(DrawTreeNodeEventArgs e) {
      base.OnAfterDrawNode (e);

      ProjectItemNode node = null;
      if (e.Node is ProjectItemNode) {
        node = (ProjectItemNode)e.Node;
      }

      // A 100-alpha white square 34 px left of the node bounds pales that area to mark the
      // disabled state.
      if (!this.Enabled) {
        SolidBrush brush = new SolidBrush(Color.FromArgb(100, 255, 255, 255));
        Rectangle rc = new Rectangle(e.Bounds.X - 34, e.Bounds.Y, 16, 16);
        e.Graphics.FillRectangle(brush, rc);
        brush.Dispose();
      }

      if (node != null && node.RemoteItem != null) {
        // Markers are drawn only for nodes inside a project whose remote item is visible.
        if (node.ProjectNode == null || node.RemoteItem.Visible == false)
          return;
      
        Bitmap bmap = null;
        if (node.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally) {
          // A remote-only node first gets a 160-alpha wash over the 16x18 area 18 px left of its
          // bounds, then a red bullet at X-19, Y+10. A local-only node gets a green bullet and no
          // wash.
          SolidBrush brush = new SolidBrush(Color.FromArgb(160, 255, 255, 255));
          Rectangle rc = new Rectangle(e.Bounds.X - 18, e.Bounds.Y, 16, 18);
          e.Graphics.FillRectangle(brush, rc);
          brush.Dispose();
          bmap = Resources.red_bullet;
        }
        if (node.RemoteItem.ItemStatus == ItemStatus.ExistsLocallyNotRemotely) {
          bmap = Resources.green_bullet;
        }
          
        if (bmap != null) {
          Point pt = new Point(e.Bounds.X - 19, e.Bounds.Y + 10);
          e.Graphics.DrawImageUnscaled(bmap, pt);
        }
      }
    }

		protected override void OnPaintBackground(PaintEventArgs pevent) {
			base.OnPaintBackground(pevent);
		}

    protected override bool OnBeforTriStateImageSet(TreeNode node, TreeViewAction action, int stateImageIndex) {
      // Non-project nodes always allow the change. Returning false stops the state image from
      // changing for remote-only nodes.
      if (!(node is ProjectItemNode))
        return true;

      ProjectItemNode itemNode = (ProjectItemNode)node;
      if (itemNode.RemoteItem != null && itemNode.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
        return false; // prevent checkbox image from being different 
      else
        return base.OnBeforTriStateImageSet(node, action, stateImageIndex);
    }
 }
}
