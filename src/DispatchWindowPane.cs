using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using System.Drawing;

namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// This class implements the tool window exposed by this package and hosts a user control.
	///
	/// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
	/// usually implemented by the package implementor.
	///
	/// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
	/// implementation of the IVsWindowPane interface.
	/// </summary>
	[Guid("BE287647-D120-47E5-AB3F-A7A0D23172CB")]
	public class DispatchWindowPane : ToolWindowPane
	{
    private SolutionControl control;
    internal static IVsOutputWindowPane outputWindowPane;

		/// <summary>
		/// Standard constructor for the tool window.
		/// </summary>
		public DispatchWindowPane() : 
			base(null)
		{
			// Set the window title.
      try {
        this.Caption = "Dispatch";
        // Set the image that will appear on the tab of the window frame
        // when docked with an other window
        // The resource ID correspond to the one defined in the resx file
        // while the Index is the offset in the bitmap strip. Each image in
        // the strip being 16x16.
        this.BitmapResourceID = 301;
        this.BitmapIndex = 0;
        this.ToolBar = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.IDM_PaneToolbar);
        this.ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;

        control = new SolutionControl();
        // The control is also stored in Stons so other code can reach it.
        Stons.SolutionControl = control;
        control.WindowPane = this;
      }
      catch (Exception e) {
        // Any failure during setup is traced and not thrown, so the pane can still be created,
        // possibly without a control.
        Functions.TraceError("Pane Ctr", e, true);
      }
		}

    public SolutionControl ToolWindowControl {
      get {
        return control;
      }
      set {
        this.control = value;
      }
    }

		/// <summary>
		/// This property returns the handle to the user control that should
		/// be hosted in the Tool Window.
		/// </summary>
		override public IWin32Window Window
		{
			get { 
        return this.control; 
      }
		}

    protected override void OnClose() {
      // This is turned off before saving so a late splitter event cannot change the layout while
      // it is saved.
      control.ListenForSplitterMove = false; // prevents splitter toggle due to delayed processing
      Stons.SolutionControl.SaveSettings();
      Stons.Settings.Save();

      if (DispatchWindowPane.outputWindowPane != null) {
        DispatchWindowPane.outputWindowPane.Hide();
      }
      base.OnClose();
    }
		/// <summary>
		/// Overriden ToolWindowPane.
		/// This method is called right after the tool window has been created, good place to initialize 
		/// the size of the window.
		/// </summary>
		public override void OnToolWindowCreated()
		{
      try {
        base.OnToolWindowCreated();

        // Settings are applied 2 seconds after creation, and only once, because the handler
        // disposes the timer on its first tick.
        System.Timers.Timer timer = new System.Timers.Timer();
        timer.Interval = 2000;
        timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
        timer.Start();
      }
      catch (Exception g) {
        Functions.TraceError("Tool Window Created", g, true);
      }
		}

    private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
      // timers are processed in threads, so invoke a method to set things up with the UI!
      System.Timers.Timer timer = (System.Timers.Timer)sender;
      timer.Dispose();

      // Elapsed runs on a thread-pool thread, so the UI work is passed to the control's thread
      // with Invoke.
      control.Invoke(new MethodInvoker(delegate {
        control.ApplyControlSettings();
        // Splitter moves are watched only after the saved settings are applied, so applying them
        // is not seen as a user move.
        control.ListenForSplitterMove = true;
      }));
    }


    OleMenuCommand DefineCommandHandler(EventHandler handler, CommandID id) {
      try {
        DispatchPackage package = (DispatchPackage)this.Package;
        OleMenuCommand mc = package.DefineCommandHandler(handler, id);
        // When the package returns no command, the pane's command service is left unchanged.
        if (mc == null)
          return mc;

        // Add the handler to the pane's command service
        OleMenuCommandService mcs = this.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
        if (mcs != null) {
          mcs.AddCommand(mc);
        }

        return mc;
      }
      catch (Exception e) {
        Functions.TraceError("Define Command", e, true);
        return null;
      }
    }

    internal void DisplayContextMenu() {
      try {
        // The edit-config command is the sign that the menu commands have been set up; without
        // it no menu is shown.
        if (Stons.MenuCommands == null || !Stons.MenuCommands.ContainsKey(PkgCmdId.cmdidEditDeployConfig))
          return;

        Point pt = System.Windows.Forms.Cursor.Position;

        ProjectItemNode selectedNode = this.ToolWindowControl.GetSelectedNode();
        if (selectedNode == null)
          return;

        ShowProjectContextMenu(selectedNode, pt);
      }
      catch (Exception e) {
        Functions.TraceError("Displaying context menu", e, true);
      }
    }

    /// <summary>
    /// Sets the visibility, check state and captions of the menu commands for the selection, then
    /// shows the tree's context menu at pt. Returns false when no menu is shown.
    /// </summary>
    internal bool ShowProjectContextMenu(ProjectItemNode selectedNode, Point pt) {
      CommandID commandID = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.IDM_TreeContextProject);

      bool show = true;
      List<TreeNode> selectedNodes = this.ToolWindowControl.SolutionTree.SelectedNodesNow();

      // A selected project allows only one selected node; its deploy commands depend on whether it
      // has a deploy configuration, and Add Deploy Config shows only when it has none.
      if (this.ToolWindowControl.IsProjectSelected()) {
        if (selectedNodes.Count > 1)
          return false;

        bool config = this.ToolWindowControl.SelectedProject.DeployConfig != null;
        Stons.MenuCommands[PkgCmdId.cmdidResetLocalTimes].Visible = config;
        Stons.MenuCommands[PkgCmdId.cmdidCompareLocal].Visible = config;
        Stons.MenuCommands[PkgCmdId.cmdidCompareRemote].Visible = config;

        // toggling the uncheck-on-upload feature for files on a project
        Stons.MenuCommands[PkgCmdId.cmdidToggleAutoUncheck].Visible = config;
        Stons.MenuCommands[PkgCmdId.cmdidEditDeployConfig].Visible = config;
        Stons.MenuCommands[PkgCmdId.cmdidRefreshRemote].Visible = config;
        Stons.MenuCommands[PkgCmdId.cmdidShowRemote].Visible = config;
        Stons.MenuCommands[PkgCmdId.cmdidHideRemote].Visible = config;
        Stons.MenuCommands[PkgCmdId.cmdidAddDeployConfig].Visible = !config;
        if (config) {
          bool uploaded = this.ToolWindowControl.SelectedProject.DeployConfig.UncheckUploadedFiles;
          Stons.MenuCommands[PkgCmdId.cmdidToggleAutoUncheck].Checked = uploaded;
          // Refresh and Hide are shown when the remote item is visible, and Show when it is hidden,
          // so only one side of the show/hide toggle appears.
          Stons.MenuCommands[PkgCmdId.cmdidRefreshRemote].Visible = selectedNode.RemoteItem.Visible;
          Stons.MenuCommands[PkgCmdId.cmdidHideRemote].Visible = selectedNode.RemoteItem.Visible;
          Stons.MenuCommands[PkgCmdId.cmdidShowRemote].Visible = !selectedNode.RemoteItem.Visible;
        }
      }
      else {
        Stons.MenuCommands[PkgCmdId.cmdidAddDeployConfig].Visible = false;
        Stons.MenuCommands[PkgCmdId.cmdidEditDeployConfig].Visible = false;
        Stons.MenuCommands[PkgCmdId.cmdidResetLocalTimes].Visible = false;
        Stons.MenuCommands[PkgCmdId.cmdidToggleAutoUncheck].Visible = false;

        if (selectedNode.ItemType == ProjectItemType.File || selectedNode.ItemType == ProjectItemType.Directory) {
          // For files the main group is hidden, but the menu may still open for the remote-items
          // group.
          show = false;
          if (selectedNode.ItemType == ProjectItemType.Directory) {
            bool nodeExistsLocally = selectedNode.RemoteItem.ItemStatus != ItemStatus.ExistsRemotelyNotLocally;
            // Visibility toggles are offered only for a single directory.
            bool multiNodesSelected = selectedNodes.Count > 1;
            Stons.MenuCommands[PkgCmdId.cmdidCompareLocal].Visible = nodeExistsLocally;
            Stons.MenuCommands[PkgCmdId.cmdidCompareRemote].Visible = nodeExistsLocally;
            Stons.MenuCommands[PkgCmdId.cmdidRefreshRemote].Visible = selectedNode.RemoteItem.Visible && !multiNodesSelected;
            Stons.MenuCommands[PkgCmdId.cmdidHideRemote].Visible = selectedNode.RemoteItem.Visible && !multiNodesSelected;
            Stons.MenuCommands[PkgCmdId.cmdidShowRemote].Visible = !selectedNode.RemoteItem.Visible && !multiNodesSelected;
            show = true;
          }
          else { // this is a file item
            Stons.MenuCommands[PkgCmdId.cmdidCompareLocal].Visible = false;
            Stons.MenuCommands[PkgCmdId.cmdidCompareRemote].Visible = false;
            Stons.MenuCommands[PkgCmdId.cmdidShowRemote].Visible = false;
            Stons.MenuCommands[PkgCmdId.cmdidRefreshRemote].Visible = false;
            Stons.MenuCommands[PkgCmdId.cmdidHideRemote].Visible = false;
          }
        }
        else { // this is a folder
          // A folder is a node that is neither a project, a file nor a directory.
          if (selectedNodes.Count > 1)
            return false;

          bool configExists = Stons.SolutionControl.ConfiguredProjectExists();

          // toggling remote item visibility disabled on non-project nodes and the remote item order (use the project settings form)
          Stons.MenuCommands[PkgCmdId.cmdidShowRemote].Visible = false;
          Stons.MenuCommands[PkgCmdId.cmdidRefreshRemote].Visible = false;
          Stons.MenuCommands[PkgCmdId.cmdidHideRemote].Visible = false;

          // only provide for uploading and downloading (entire project zip, or clean uploads) if
          // the selected folder is in a project with a deployment configuration
          Stons.MenuCommands[PkgCmdId.cmdidCompareLocal].Visible = configExists;
          Stons.MenuCommands[PkgCmdId.cmdidCompareRemote].Visible = configExists;
          show = configExists;
        }
      }

      bool showGroup = ShowRemoteItemsGroup(selectedNode);
      // The menu opens if either the main group or the remote-items group has something to show.
      if (show || showGroup) {
        control.Invoke(new ShowContextDelegate(Stons.MenuService.ShowContextMenu), commandID, pt.X, pt.Y);
      }

      return show;
    }

    /// <summary>
    /// Shows the remote-items group only if every selected node is visible and exists remotely.
    /// Returns that result.
    /// </summary>
    bool ShowRemoteItemsGroup(ProjectItemNode selectedNode) {
      bool show = true;
      List<TreeNode> selectedNodes = this.ToolWindowControl.SolutionTree.SelectedNodesNow();
      foreach (ProjectItemNode node in this.ToolWindowControl.SolutionTree.SelectedNodesNow()) {
        // The cast expects every selected node to be a ProjectItemNode with a non-null RemoteItem.
        if (!node.RemoteItem.Visible || node.RemoteItem.ItemStatus == ItemStatus.ExistsLocallyNotRemotely) {
          show = false;
          break;
        }
      }

      // Captions are singular for a single leaf node and plural otherwise.
      if (selectedNodes.Count == 1 && selectedNodes[0].Nodes.Count == 0) { // just one node without children
        Stons.MenuCommands[PkgCmdId.cmdidRenameRemote].Visible = true;
        Stons.MenuCommands[PkgCmdId.cmdidDownloadRemote].Text = "Download Remote Item";
        Stons.MenuCommands[PkgCmdId.cmdidDeleteRemote].Text = "Delete Remote Item";
      }
      else {
        Stons.MenuCommands[PkgCmdId.cmdidDownloadRemote].Text = "Download Remote Items";
        Stons.MenuCommands[PkgCmdId.cmdidDeleteRemote].Text = "Delete Remote Items";
        // Rename is set here and set again below, and only the later value takes effect.
        Stons.MenuCommands[PkgCmdId.cmdidRenameRemote].Visible = false;
      }

      bool projectSelected = ToolWindowControl.IsProjectSelected();
      // Nodes outside a project count as configured, so only a selected project without a deploy
      // configuration hides the download command.
      bool configured = true;
      if (projectSelected) {
        configured = ToolWindowControl.SelectedProject.DeployConfig != null;
      }

      // Remote delete is never offered for a project node.
      Stons.MenuCommands[PkgCmdId.cmdidDeleteRemote].Visible = show && !projectSelected;
      Stons.MenuCommands[PkgCmdId.cmdidDownloadRemote].Visible = show && configured;
      Stons.MenuCommands[PkgCmdId.cmdidRenameRemote].Visible = show && !projectSelected && selectedNodes.Count == 1;

      return show;
    }

    delegate void ShowContextDelegate(CommandID cmd, int x, int y);
	}
}
