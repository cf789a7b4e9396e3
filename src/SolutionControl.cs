using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using TalleZa.Library;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// The control of the Dispatch tool window: the solution's web projects as a tree of
    /// checkable items, the linear view of the checked items, the licence panel and the status
    /// bar. It handles the package's commands and runs the long ones (uploads, compares, remote
    /// operations) on a worker thread, which ProjectNode's Invoke calls assume.
    /// </summary>
    public partial class SolutionControl : UserControl
    {
        #region member fields
        /// <summary>
        /// Image list index of the project icon, after the PresetIcons.
        /// </summary>
        private const int ProjectIconIndex = 3;
        /// <summary>
        /// Upload, compare with server, compare with last upload and linear view: useful only with
        /// a configured project.
        /// </summary>
        private static readonly int[] ToolbarCommands =
        {
            PkgCmdId.cmdidUploadItems, PkgCmdId.cmdidCompareRemote, PkgCmdId.cmdidCompareLocal,
            PkgCmdId.cmdidChangeViewLinear
        };

        private readonly List<ProjectNode> projectNodes = new List<ProjectNode>();
        /// <summary>
        /// The linear view's node of each listed tree node.
        /// </summary>
        private readonly Dictionary<TreeNode, TreeNode> linearNodes = new Dictionary<TreeNode, TreeNode>();
        /// <summary>
        /// Projects changed while a worker ran; refreshed when it ends.
        /// </summary>
        private readonly List<ProjectNode> pendingRefreshes = new List<ProjectNode>();
        private ProjectItemNode solutionNode;
        private System.Threading.Thread workerThread;
        private bool subscribed;
        private Xceed.Ftp.FtpClient ftp;
        #endregion

        /// <summary>
        /// Builds the layout and the image list (PresetIcons order, then the project icon).
        /// </summary>
        public SolutionControl()
        {
            InitializeComponent();
            this.imageList.Images.Add(Resources.SolutionIcon);
            this.imageList.Images.Add(Resources.FolderIcon);
            this.imageList.Images.Add(Resources.FileIcon);
            this.imageList.Images.Add(Resources.ProjectIcon);
        }

        #region properties
        /// <summary>
        /// The hierarchy of the solution's web projects.
        /// </summary>
        public SolutionTreeView SolutionTree
        {
            get { return solutionTree; }
        }

        /// <summary>
        /// The checked files of each configured project as a flat list; each node's Tag is its
        /// ProjectItemNode (a project node's Tag is the project's root).
        /// </summary>
        public LinearTreeView LinearTree
        {
            get { return linearTree; }
        }

        /// <summary>
        /// Holds the tree (Panel1) and the linear view (Panel2, collapsed while the view is off).
        /// </summary>
        public SplitContainer SplitContainer
        {
            get { return splitContainer; }
        }

        /// <summary>
        /// Shown while Dispatch is not licensed.
        /// </summary>
        public Panel LicensePanel
        {
            get { return licensePanel; }
        }

        /// <summary>
        /// The status bar (hidden until an operation shows it).
        /// </summary>
        public StatusStrip StatusBar
        {
            get { return statusBar; }
        }

        /// <summary>
        /// The status text.
        /// </summary>
        public ToolStripStatusLabel StatusLabel
        {
            get { return statusLabel; }
        }

        /// <summary>
        /// The progress of the running operation.
        /// </summary>
        public ToolStripProgressBar ProgressBar
        {
            get { return progressBar; }
        }

        /// <summary>
        /// The tool window pane hosting the control.
        /// </summary>
        public DispatchWindowPane WindowPane { get; set; }

        /// <summary>
        /// The FTP connection of the running operation, if any. A connection the worker makes after
        /// StopThread is closed at once and not kept: Mono holds back the abort while the worker runs
        /// a catch block, which is where ProjectNode reconnects after a failed transfer.
        /// </summary>
        public Xceed.Ftp.FtpClient Ftp
        {
            get { return ftp; }
            set
            {
                if (value != null && this.ThreadAborted && System.Threading.Thread.CurrentThread == this.workerThread)
                {
                    Functions.DisconnectFtpClient(value, false);
                    value = null;
                }
                ftp = value;
            }
        }

        /// <summary>
        /// True once StopThread aborted the running operation, until the next one starts.
        /// </summary>
        public bool ThreadAborted { get; private set; }

        /// <summary>
        /// While true, check changes in the tree are not carried to the linear view.
        /// </summary>
        public bool IgnoreTreeNodeChecks { get; set; }

        /// <summary>
        /// While true, splitter moves are kept in Settings.SplitterDistance.
        /// </summary>
        public bool ListenForSplitterMove { get; set; }

        /// <summary>
        /// Files uploaded since the statistics were cleared.
        /// </summary>
        public int TotalUploadedCount { get; set; }

        /// <summary>
        /// Files that failed to upload since the statistics were cleared.
        /// </summary>
        public int TotalUploadFailedCount { get; set; }

        /// <summary>
        /// Bytes uploaded since the statistics were cleared.
        /// </summary>
        public long TotalByteCount { get; set; }

        /// <summary>
        /// The project of the node selected in the tree, or null.
        /// </summary>
        public ProjectNode SelectedProject
        {
            get
            {
                ProjectItemNode node = GetSelectedNode();
                return node == null ? null : node.ProjectNode;
            }
        }

        /// <summary>
        /// One per web project of the loaded solution, in tree order.
        /// </summary>
        internal List<ProjectNode> ProjectNodes
        {
            get { return projectNodes; }
        }

        /// <summary>
        /// The running or last worker thread (see RunWorker).
        /// </summary>
        internal System.Threading.Thread WorkerThread
        {
            get { return workerThread; }
        }
        #endregion

        #region solution
        /// <summary>
        /// Loads the solution's web projects into the tree: a solution node holding each project's
        /// root, or a single text node when there is no web project. Without forceLoadSolution an
        /// already loaded tree is kept.
        /// </summary>
        public void Initialize(bool forceLoadSolution)
        {
            try
            {
                if (!forceLoadSolution && this.solutionNode != null && this.solutionNode.TreeView != null)
                    return;

                SubscribeToPackageEvents();
                UI(delegate
                {
                    UnloadSolution();
                    List<EnvDTE.Project> projects = Functions.GetLoadedWebProjects();
                    if (projects.Count == 0)
                    {
                        AddNoWebProjectsNode("No web projects in the solution");
                    }
                    else
                    {
                        this.solutionTree.BeginUpdate();
                        this.solutionNode = new ProjectItemNode(GetSolutionName(), (int)PresetIcons.Solution);
                        this.solutionNode.ItemType = ProjectItemType.Solution;
                        this.solutionTree.Nodes.Add(this.solutionNode);
                        foreach (EnvDTE.Project project in projects)
                        {
                            ProjectNode projectNode = new ProjectNode(this, project);
                            this.projectNodes.Add(projectNode);
                            this.solutionNode.Nodes.Add(projectNode.Root);
                        }
                        this.solutionNode.Expand();
                        this.solutionTree.EndUpdate();
                    }

                    Functions.EnsureVisibilityBasedOnLoadedProjects();
                    ToggleToolbarEnabled(ConfiguredProjectExists());
                });
            }
            catch (Exception ex)
            {
                Functions.TraceError("Initializing solution", ex, true);
            }
        }

        /// <summary>
        /// Empties the tree and shows text as its only node.
        /// </summary>
        public void AddNoWebProjectsNode(string text)
        {
            UI(delegate
            {
                UnloadSolution();
                this.solutionTree.Nodes.Add(new TreeNode(text, (int)PresetIcons.Solution, (int)PresetIcons.Solution));
            });
        }

        /// <summary>
        /// Reloads the tree for the opened solution (only while the package is enabled).
        /// </summary>
        public void SolutionOpened()
        {
            if (Stons.Package.Enabled)
                Initialize(true);
        }

        /// <summary>
        /// Reloads the tree so that it holds the added project, keeping the state of the other
        /// projects' items (only while the package is enabled).
        /// </summary>
        public void ProjectAdded(EnvDTE.Project project)
        {
            if (Stons.Package.Enabled)
                ReloadSolution();
        }

        /// <summary>
        /// Disposes the project nodes and empties both trees.
        /// </summary>
        public void UnloadSolution()
        {
            UI(delegate
            {
                foreach (ProjectNode projectNode in this.projectNodes)
                    projectNode.Dispose();
                this.projectNodes.Clear();
                this.pendingRefreshes.Clear();
                this.solutionTree.ClearAllSelectedNodes();
                this.solutionTree.Nodes.Clear();
                this.linearTree.Nodes.Clear();
                this.linearNodes.Clear();
                this.solutionNode = null;
            });
        }

        /// <summary>
        /// Initialize(true), keeping the check and expansion of the items that are still there.
        /// </summary>
        private void ReloadSolution()
        {
            Dictionary<string, Dictionary<string, TreeNodeState>> states = new Dictionary<string, Dictionary<string, TreeNodeState>>();
            foreach (ProjectNode projectNode in this.projectNodes.ToArray())
            {
                if (projectNode.Root == null || projectNode.Root.LocalPath == null)
                    continue;
                Dictionary<string, TreeNodeState> state = new Dictionary<string, TreeNodeState>();
                projectNode.PreserveTreeState(state, projectNode.Root);
                states[projectNode.Root.LocalPath.ToLower()] = state;
            }

            Initialize(true);
            UI(delegate
            {
                foreach (ProjectNode projectNode in this.projectNodes)
                {
                    Dictionary<string, TreeNodeState> state;
                    if (projectNode.Root.LocalPath != null && states.TryGetValue(projectNode.Root.LocalPath.ToLower(), out state))
                        RestoreTreeState(state, projectNode.Root, true);
                }
            });
        }

        /// <summary>
        /// True when a project of the solution has a deploy config.
        /// </summary>
        public bool ConfiguredProjectExists()
        {
            return ConfiguredProjects().Count > 0;
        }

        private List<ProjectNode> ConfiguredProjects()
        {
            return this.projectNodes.FindAll(delegate(ProjectNode p) { return p.DeployConfig != null; });
        }

        private static string GetSolutionName()
        {
            string name = Path.GetFileNameWithoutExtension(Stons.Dte.Solution.FullName.TrimEnd(Path.DirectorySeparatorChar));
            return string.Format("Solution '{0}'", name);
        }

        /// <summary>
        /// Follows the project change detector and the Solution Explorer selection, once.
        /// </summary>
        private void SubscribeToPackageEvents()
        {
            if (this.subscribed)
                return;

            Stons.Package.ProjectChangeDetector.ProjectChangeDetected += ProjectChangeDetector_ProjectChangeDetected;
            Stons.Package.SelectionMonitor.SelectionChanged += SelectionMonitor_SelectionChanged;
            Stons.Package.SelectionMonitor.EnableRaisingEvents = true;
            this.subscribed = true;
        }

        private void SelectionMonitor_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            Stons.ActiveProjectPath = args.FilePath;
        }

        /// <summary>
        /// Raised off the UI thread: the projects holding a changed item are refreshed on the UI
        /// thread, or when the running worker ends.
        /// </summary>
        private void ProjectChangeDetector_ProjectChangeDetected(object sender, ProjectChangeDetectedEventArgs e)
        {
            ProjectChangeItem[] changes = e.Changes;
            this.BeginInvoke(new MethodInvoker(delegate
            {
                foreach (ProjectNode projectNode in this.projectNodes)
                {
                    foreach (ProjectChangeItem change in changes)
                    {
                        if (projectNode.ProjectPath != null && change.ItemPath != null &&
                            Functions.IsUnderNode(projectNode.ProjectPath, change.ItemPath.TrimEnd(Path.DirectorySeparatorChar)))
                        {
                            if (!this.pendingRefreshes.Contains(projectNode))
                                this.pendingRefreshes.Add(projectNode);
                            break;
                        }
                    }
                }

                if (Stons.ProcessMode == ProcessMode.None)
                    RefreshPendingProjects();
            }));
        }

        private void RefreshPendingProjects()
        {
            try
            {
                foreach (ProjectNode projectNode in this.pendingRefreshes)
                {
                    projectNode.RefreshNodes(true);
                    ResyncLinearProject(projectNode);
                }
            }
            catch (Exception ex)
            {
                Functions.TraceError("Refreshing changed project", ex, true);
            }
            this.pendingRefreshes.Clear();
            ToggleToolbarEnabled(ConfiguredProjectExists());
        }
        #endregion

        #region worker thread
        /// <summary>
        /// Runs work on a background worker thread with Stons.ProcessMode set to mode, the toolbar
        /// and tree disabled and Stop shown; all is set back when it ends or is stopped. Does
        /// nothing while another worker runs.
        /// </summary>
        internal void RunWorker(ProcessMode mode, ThreadStart work)
        {
            if (this.workerThread != null && this.workerThread.IsAlive)
                return;

            this.ThreadAborted = false;
            Stons.ProcessMode = mode;
            SetBusy(true);
            this.workerThread = new System.Threading.Thread(delegate()
            {
                try
                {
                    work();
                }
                catch (ThreadAbortException)
                {
                    System.Threading.Thread.ResetAbort();
                }
                catch (Exception ex)
                {
                    Functions.TraceError(mode.ToString(), ex, true);
                }
                finally
                {
                    Stons.ProcessMode = ProcessMode.None;
                    try
                    {
                        UI(delegate { SetBusy(false); });
                    }
                    catch (Exception ex)
                    {
                        Functions.TraceError("Ending " + mode, ex, false);
                    }
                }
            });
            this.workerThread.IsBackground = true;
            this.workerThread.Start();
        }

        /// <summary>
        /// Enables or disables the toolbar commands that need a configured project (upload, the
        /// compares and the linear view).
        /// </summary>
        public void ToggleToolbarEnabled(bool enabled)
        {
            foreach (int id in ToolbarCommands)
            {
                OleMenuCommand command;
                if (Stons.MenuCommands.TryGetValue(id, out command))
                    command.Enabled = enabled;
            }
        }

        private void SetBusy(bool busy)
        {
            ToggleToolbarEnabled(!busy && ConfiguredProjectExists());
            OleMenuCommand command;
            if (Stons.MenuCommands.TryGetValue(PkgCmdId.cmdidRefresh, out command))
                command.Enabled = !busy;
            if (Stons.MenuCommands.TryGetValue(PkgCmdId.cmdidStop, out command))
                command.Visible = busy;
            this.solutionTree.Enabled = !busy;

            if (busy)
            {
                this.statusLabel.Text = string.Empty;
                this.progressBar.Style = ProgressBarStyle.Marquee;
                ToggleStatusRegion(true, true, false, true, false);
            }
            else
            {
                this.progressBar.Visible = false;
                if (this.ThreadAborted)
                {
                    ToggleStatusRegion(true, false, false, true, false);
                    this.statusLabel.Text = "Operation stopped";
                }
                else if (this.statusLabel.Text.Length == 0)
                {
                    this.statusBar.Visible = false;
                }
                RefreshPendingProjects();
            }
        }

        /// <summary>
        /// Aborts the running operation and drops its FTP connection.
        /// </summary>
        public void StopThread(object sender, EventArgs e)
        {
            System.Threading.Thread worker = this.workerThread;
            if (worker == null || !worker.IsAlive)
                return;

            this.ThreadAborted = true;
            worker.Abort();
            KillFtpClient();
            Functions.TraceLine("Operation stopped");
        }

        /// <summary>
        /// Closes the FTP connection and forgets it.
        /// </summary>
        public void DisconnectFtpClient()
        {
            Functions.DisconnectFtpClient(this.Ftp);
            this.Ftp = null;
        }

        /// <summary>
        /// Forgets the FTP connection and closes it in the background once the worker has ended (or
        /// after 2 seconds): closed earlier, a transfer fails into ProjectNode's catch blocks, where
        /// Mono holds back the abort while the retry reconnects.
        /// </summary>
        public void KillFtpClient()
        {
            Xceed.Ftp.FtpClient client = this.Ftp;
            System.Threading.Thread worker = this.workerThread;
            this.Ftp = null;
            if (client == null)
                return;

            System.Threading.Thread closer = new System.Threading.Thread(delegate()
            {
                if (worker != null)
                    worker.Join(2000);
                Functions.DisconnectFtpClient(client, false);
            });
            closer.IsBackground = true;
            closer.Start();
        }

        /// <summary>
        /// Runs action on the UI thread, waiting for it.
        /// </summary>
        private void UI(MethodInvoker action)
        {
            if (this.InvokeRequired)
                this.Invoke(action);
            else
                action();
        }
        #endregion

        #region status bar
        /// <summary>
        /// Shows status in the status bar.
        /// </summary>
        public void UpdateStatus(string status)
        {
            UpdateStatus(status, -1);
        }

        /// <summary>
        /// Shows status in the status bar and, unless progress is negative, sets the progress bar to
        /// it.
        /// </summary>
        public void UpdateStatus(string status, int progress)
        {
            UI(delegate
            {
                this.statusLabel.Text = status;
                if (progress >= 0)
                {
                    this.progressBar.Style = ProgressBarStyle.Blocks;
                    this.progressBar.Value = Math.Min(progress, this.progressBar.Maximum);
                }
            });
        }

        /// <summary>
        /// Shows the given parts that are not empty, as action - item - status - error.
        /// </summary>
        public void UpdateStatus(string item, string action, int progress, string status, string error)
        {
            List<string> parts = new List<string>();
            foreach (string part in new string[] { action, item, status, error })
            {
                if (!String.IsNullOrEmpty(part))
                    parts.Add(part);
            }
            UpdateStatus(String.Join(" - ", parts.ToArray()), progress);
        }

        /// <summary>
        /// Shows the file about to be uploaded, advances the progress bar and shows the upload
        /// statistics.
        /// </summary>
        public void UpdateUploadStatus(string file, long length)
        {
            UI(delegate
            {
                this.statusLabel.Text = string.Format("Uploading {0} ({1})", Path.GetFileName(file), Strings.GetFileSize(length));
                if (this.progressBar.Value < this.progressBar.Maximum)
                    this.progressBar.Value++;
                this.countLabel.Visible = true;
                this.bytesLabel.Visible = true;
                UpdateStatistics();
            });
        }

        /// <summary>
        /// Shows or hides the parts of the status bar: the bar itself, the progress bar, the upload
        /// counts, the status text and the uploaded byte count.
        /// </summary>
        public void ToggleStatusRegion(bool statusBar, bool progress, bool uploadCounts, bool statusText, bool byteCount)
        {
            UI(delegate
            {
                this.statusBar.Visible = statusBar;
                this.progressBar.Visible = progress;
                this.countLabel.Visible = uploadCounts;
                this.statusLabel.Visible = statusText;
                this.bytesLabel.Visible = byteCount;
                UpdateStatistics();
            });
        }

        /// <summary>
        /// Sets the upload statistics back to zero.
        /// </summary>
        public void ClearStats()
        {
            this.TotalUploadedCount = 0;
            this.TotalUploadFailedCount = 0;
            this.TotalByteCount = 0;
            UI(UpdateStatistics);
        }

        private void UpdateStatistics()
        {
            this.countLabel.Text = string.Format("{0} uploaded, {1} failed", this.TotalUploadedCount, this.TotalUploadFailedCount);
            this.bytesLabel.Text = Strings.GetFileSize(this.TotalByteCount);
        }
        #endregion

        #region tree
        /// <summary>
        /// The node selected in the tree, if it is a ProjectItemNode.
        /// </summary>
        public ProjectItemNode GetSelectedNode()
        {
            return this.solutionTree.SelectedNode as ProjectItemNode;
        }

        /// <summary>
        /// True when a project's root is the selected node.
        /// </summary>
        public bool IsProjectSelected()
        {
            ProjectItemNode node = GetSelectedNode();
            return node != null && node.ItemType == ProjectItemType.Project;
        }

        /// <summary>
        /// Image list index for path: the project icon for "projecticonnode", else the folder or
        /// file icon.
        /// </summary>
        public int GetIconIndex(string path)
        {
            if (path == "projecticonnode")
                return ProjectIconIndex;
            return GetIconIndex(path, Directory.Exists(path));
        }

        /// <summary>
        /// Image list index of a folder or a file.
        /// </summary>
        public int GetIconIndex(string path, bool isDirectory)
        {
            return isDirectory ? (int)PresetIcons.Directory : (int)PresetIcons.Unknown;
        }

        /// <summary>
        /// Checks or unchecks node (with AutoCheckChildren its descendants too), re-derives its
        /// ancestors and updates the linear view to match. Callable from any thread.
        /// </summary>
        public void UpdateNodeChecked(TreeNode node, bool isChecked)
        {
            UI(delegate
            {
                this.solutionTree.SetNodeCheckState(node, isChecked ? CheckState.Checked : CheckState.Unchecked);
                this.solutionTree.UpdateToChecked(node);
                SyncLinear(node);
            });
        }

        /// <summary>
        /// Brings the linear view in line with the check boxes of node and its descendants.
        /// </summary>
        public void EnsureLinearMatchesHierarchy(ProjectItemNode node)
        {
            UI(delegate { SyncLinear(node); });
        }

        /// <summary>
        /// Restores the saved state of the nodes under node (see ProjectNode.RestoreTreeState).
        /// </summary>
        public void RestoreTreeState(Dictionary<string, TreeNodeState> treeState, ProjectItemNode node)
        {
            RestoreTreeState(treeState, node, false);
        }

        /// <summary>
        /// Restores the saved state of the nodes under node, only check and expansion with
        /// checkExpandOnly (see ProjectNode.RestoreTreeState), and updates the linear view.
        /// </summary>
        public void RestoreTreeState(Dictionary<string, TreeNodeState> treeState, ProjectItemNode node, bool checkExpandOnly)
        {
            node.ProjectNode.RestoreTreeState(treeState, node, checkExpandOnly);
            SyncLinear(node);
        }

        /// <summary>
        /// A check change (a click, or code changing a node's Checked) is carried to the linear
        /// view, unless IgnoreTreeNodeChecks.
        /// </summary>
        private void solutionTree_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (!this.IgnoreTreeNodeChecks)
                SyncLinearNode(e.Node as ProjectItemNode);
        }

        /// <summary>
        /// A right click selects the node under the mouse (keeping a selection it belongs to) and
        /// opens the context menu.
        /// </summary>
        private void solutionTree_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            TreeNode node = this.solutionTree.GetNodeAt(e.X, e.Y);
            if (node == null)
                return;

            if (this.solutionTree.SelectedNode != node || !this.solutionTree.SelectedNodes.Contains(node))
                this.solutionTree.SetNodeSelected(node);
            this.WindowPane.DisplayContextMenu();
        }

        /// <summary>
        /// Ends a rename started by BeginRenameRemoteProjectItem: the label keeps its text and
        /// ProjectNode renames the remote item on a worker thread, then sets the node's text.
        /// </summary>
        private void solutionTree_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            e.CancelEdit = true;
            this.solutionTree.LabelEdit = false;
            ProjectItemNode node = e.Node as ProjectItemNode;
            string newName = e.Label;
            if (node == null || node.ProjectNode == null || String.IsNullOrEmpty(newName) || newName == node.Text)
                return;

            RunWorker(ProcessMode.RenamingRemoteItem, delegate { node.ProjectNode.RenameSelectedItem(node, newName); });
        }

        /// <summary>
        /// Collects node and its descendants that exist locally.
        /// </summary>
        private static void CollectLocalNodes(ProjectItemNode node, List<ProjectItemNode> nodes)
        {
            if (node.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
                return;

            nodes.Add(node);
            foreach (ProjectItemNode child in node.Nodes)
                CollectLocalNodes(child, nodes);
        }

        /// <summary>
        /// The selected project or folder when it belongs to a configured project, else the roots of
        /// all configured projects.
        /// </summary>
        private List<ProjectItemNode> CompareTargets()
        {
            List<ProjectItemNode> nodes = new List<ProjectItemNode>();
            ProjectItemNode node = GetSelectedNode();
            if (node != null && node.ProjectNode != null && node.ProjectNode.DeployConfig != null &&
                (node.ItemType == ProjectItemType.Project || node.ItemType == ProjectItemType.Directory) &&
                node.RemoteItem.ItemStatus != ItemStatus.ExistsRemotelyNotLocally)
            {
                nodes.Add(node);
            }
            else
            {
                foreach (ProjectNode projectNode in ConfiguredProjects())
                    nodes.Add(projectNode.Root);
            }
            return nodes;
        }

        /// <summary>
        /// The selected project when it is configured, else all configured projects.
        /// </summary>
        private List<ProjectNode> SelectedOrConfiguredProjects()
        {
            ProjectNode selected = this.SelectedProject;
            if (selected != null && selected.DeployConfig != null)
                return new List<ProjectNode>(new ProjectNode[] { selected });
            return ConfiguredProjects();
        }

        /// <summary>
        /// The tree node of the item selected in Solution Explorer (Stons.ActiveProjectPath) when it
        /// belongs to a configured project; a project file stands for the project's root.
        /// </summary>
        private ProjectItemNode FindActiveItem()
        {
            string path = Stons.ActiveProjectPath;
            if (String.IsNullOrEmpty(path))
                return null;

            path = path.TrimEnd(Path.DirectorySeparatorChar);
            foreach (ProjectNode projectNode in ConfiguredProjects())
            {
                if (projectNode.ProjectPath == null || !Functions.IsUnderNode(projectNode.ProjectPath, path))
                    continue;

                ProjectItemNode node;
                if (projectNode.NodeCache.TryGetValue(path.ToLower(), out node))
                    return node;
                if (Path.GetExtension(path).ToLower().EndsWith("proj") &&
                    String.Equals(Path.GetDirectoryName(path), projectNode.ProjectPath, StringComparison.OrdinalIgnoreCase))
                    return projectNode.Root;
            }
            return null;
        }
        #endregion

        #region linear view
        /// <summary>
        /// The linear view's node of the project, or null.
        /// </summary>
        public TreeNode LinearTreeProjectNodeExists(ProjectNode projectNode)
        {
            foreach (TreeNode node in this.linearTree.Nodes)
            {
                if (node.Tag == projectNode.Root)
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Collapses the linear view.
        /// </summary>
        public void HideLinearView()
        {
            UI(delegate { SetLinearView(false); });
        }

        private void SetLinearView(bool show)
        {
            this.splitContainer.Panel2Collapsed = !show;
            OleMenuCommand command;
            if (Stons.MenuCommands.TryGetValue(PkgCmdId.cmdidChangeViewLinear, out command))
                command.Checked = show;
        }

        private void SyncLinear(TreeNode node)
        {
            SyncLinearNode(node as ProjectItemNode);
            foreach (TreeNode child in node.Nodes)
                SyncLinear(child);
        }

        /// <summary>
        /// Lists a checked local file of a configured project in the linear view, under its project,
        /// and takes any other node out of it.
        /// </summary>
        private void SyncLinearNode(ProjectItemNode item)
        {
            if (item == null || item.ItemType != ProjectItemType.File || item.ProjectNode == null)
                return;

            TreeNode linear;
            if (this.linearNodes.TryGetValue(item, out linear) && linear.TreeView == null)
            {
                this.linearNodes.Remove(item);
                linear = null;
            }

            bool listed = item.Checked && item.TreeView != null && item.ProjectNode.DeployConfig != null &&
                          item.RemoteItem.ItemStatus != ItemStatus.ExistsRemotelyNotLocally;
            if (listed && linear == null)
            {
                TreeNode projectLinear = LinearTreeProjectNodeExists(item.ProjectNode);
                if (projectLinear == null)
                {
                    projectLinear = new TreeNode(item.ProjectNode.Root.Text, ProjectIconIndex, ProjectIconIndex);
                    projectLinear.Tag = item.ProjectNode.Root;
                    this.linearTree.Nodes.Add(projectLinear);
                }

                string relative = Functions.TrimStart(item.LocalPath, item.ProjectNode.ProjectPath).TrimStart(Path.DirectorySeparatorChar);
                linear = new TreeNode(relative, item.ImageIndex, item.ImageIndex);
                linear.Tag = item;
                projectLinear.Nodes.Add(linear);
                projectLinear.Expand();
                this.linearNodes[item] = linear;
            }
            else if (!listed && linear != null)
            {
                TreeNode projectLinear = linear.Parent;
                linear.Remove();
                this.linearNodes.Remove(item);
                if (projectLinear != null && projectLinear.Nodes.Count == 0)
                    projectLinear.Remove();
            }
        }

        /// <summary>
        /// Rebuilds the project's part of the linear view from its tree.
        /// </summary>
        private void ResyncLinearProject(ProjectNode projectNode)
        {
            TreeNode projectLinear = LinearTreeProjectNodeExists(projectNode);
            if (projectLinear != null)
                projectLinear.Remove();
            if (projectNode.Root != null)
                SyncLinear(projectNode.Root);
        }

        /// <summary>
        /// Ends a compare: shows msg and, with AutoDisplayLinear, the linear view if it lists
        /// anything.
        /// </summary>
        private void CompareDone(string msg)
        {
            UI(delegate
            {
                ToggleStatusRegion(true, false, false, true, false);
                this.statusLabel.Text = msg;
                if (Stons.Settings.AutoDisplayLinear && this.linearTree.Nodes.Count > 0)
                    SetLinearView(true);
            });
        }
        #endregion

        #region settings
        /// <summary>
        /// Keeps the linear view state and splitter position in the settings.
        /// </summary>
        public void SaveSettings()
        {
            if (Stons.Settings == null)
                return;

            Stons.Settings.LinearView = !this.splitContainer.Panel2Collapsed;
            if (!this.splitContainer.Panel2Collapsed)
                Stons.Settings.SplitterDistance = this.splitContainer.SplitterDistance;
        }

        /// <summary>
        /// Applies the saved splitter position and linear view state (the linear view stays off
        /// while the licence panel shows).
        /// </summary>
        public void ApplyControlSettings()
        {
            if (Stons.Settings == null)
                return;

            int distance = Stons.Settings.SplitterDistance;
            if (distance > this.splitContainer.Panel1MinSize &&
                distance < this.splitContainer.Height - this.splitContainer.Panel2MinSize - this.splitContainer.SplitterWidth)
                this.splitContainer.SplitterDistance = distance;
            SetLinearView(Stons.Settings.LinearView && !this.licensePanel.Visible);
        }

        private void splitContainer_SplitterMoved(object sender, SplitterEventArgs e)
        {
            if (this.ListenForSplitterMove && Stons.Settings != null && !this.splitContainer.Panel2Collapsed)
                Stons.Settings.SplitterDistance = this.splitContainer.SplitterDistance;
        }
        #endregion

        #region command handlers
        /// <summary>
        /// Uploads the checked items of every configured project.
        /// </summary>
        public void StartUploadCheckedItems(object sender, EventArgs e)
        {
            List<ProjectNode> projects = ConfiguredProjects();
            int fileCount = 0;
            foreach (ProjectNode projectNode in projects)
            {
                foreach (string file in projectNode.GetCheckedFiles())
                {
                    if (File.Exists(file))
                        fileCount++;
                }
            }

            StartUpload(fileCount, delegate
            {
                int result = 0;
                foreach (ProjectNode projectNode in projects)
                {
                    int projectResult = projectNode.UploadCheckedItems();
                    result = result == 3 || projectResult == 3 ? 3 : Math.Max(result, projectResult);
                }
                return result;
            });
        }

        /// <summary>
        /// Uploads the item selected in Solution Explorer, with everything under it.
        /// </summary>
        public void StartUploadSelectedItems(object sender, EventArgs e)
        {
            ProjectItemNode node = FindActiveItem();
            if (node == null)
                return;

            List<ProjectItemNode> nodes = new List<ProjectItemNode>();
            CollectLocalNodes(node, nodes);
            int fileCount = nodes.FindAll(delegate(ProjectItemNode n) { return n.ItemType == ProjectItemType.File; }).Count;
            StartUpload(fileCount, delegate { return node.ProjectNode.UploadFromList(nodes); });
        }

        /// <summary>
        /// Runs upload on a worker with the progress bar set for fileCount files, then shows the
        /// upload statistics and the outcome (ProjectNode's result: 100 uploaded, 3 failed, 0 nothing
        /// sent, whose reason ProjectNode has already shown).
        /// </summary>
        private void StartUpload(int fileCount, Func<int> upload)
        {
            this.progressBar.Maximum = Math.Max(fileCount, 1);
            this.progressBar.Value = 0;
            RunWorker(ProcessMode.Uploading, delegate
            {
                int result = upload();
                ToggleStatusRegion(true, false, true, true, true);
                if (result == 100)
                    UpdateStatus("Upload complete");
                else if (result == 3)
                    UpdateStatus("Upload failed - see the Output window");
                else if (fileCount == 0)
                    UpdateStatus("Nothing to upload");
            });
        }

        /// <summary>
        /// Shows the Solution Explorer upload commands only for an item of a configured web project.
        /// </summary>
        public void QueryStatusMenuItem(object sender, EventArgs e)
        {
            OleMenuCommand command = sender as OleMenuCommand;
            if (command != null)
                command.Visible = FindActiveItem() != null;
        }

        /// <summary>
        /// Shows the command only for an item of a web application project.
        /// </summary>
        public void QueryStatusWAPProjectItem(object sender, EventArgs e)
        {
            OleMenuCommand command = sender as OleMenuCommand;
            if (command == null)
                return;

            bool visible = false;
            string path = Stons.ActiveProjectPath;
            if (!String.IsNullOrEmpty(path))
            {
                foreach (EnvDTE.Project project in Functions.GetLoadedWebProjects())
                {
                    string projectPath = Functions.GetProjectPath(project);
                    if (projectPath != null && Functions.IsUnderNode(projectPath, path.TrimEnd(Path.DirectorySeparatorChar)) &&
                        Functions.GetWebProjectType(project) == WebProjectType.WebApplication)
                        visible = true;
                }
            }
            command.Visible = visible;
        }

        /// <summary>
        /// Checks the files written since their last upload, in the selected project or folder or
        /// in every configured project.
        /// </summary>
        public void StartCompareLocalProjects(object sender, EventArgs e)
        {
            List<ProjectItemNode> nodes = CompareTargets();
            RunWorker(ProcessMode.CompareLocal, delegate
            {
                foreach (ProjectItemNode node in nodes)
                    node.ProjectNode.CompareLastModifiedLocal(node);
                CompareDone("Compare with last upload complete");
            });
        }

        /// <summary>
        /// Checks the files newer than their copy on the server, in the selected project or folder
        /// or in every configured project.
        /// </summary>
        public void StartCompareRemoteProjects(object sender, EventArgs e)
        {
            List<ProjectItemNode> nodes = CompareTargets();
            RunWorker(ProcessMode.CompareRemote, delegate
            {
                foreach (ProjectItemNode node in nodes)
                    node.ProjectNode.CompareLastModifiedRemote(node);
                CompareDone("Compare with server complete");
            });
        }

        /// <summary>
        /// Logs every item of the selected (or every configured) project as uploaded now.
        /// </summary>
        public void ActiveProjResetLocalTimes(object sender, EventArgs e)
        {
            foreach (ProjectNode projectNode in SelectedOrConfiguredProjects())
                projectNode.ResetLocalTimeStamp();
        }

        /// <summary>
        /// Adds or edits the deploy config of the selected project (or of the only project).
        /// </summary>
        public void EditDeployConfig(object sender, EventArgs e)
        {
            ProjectNode projectNode = this.SelectedProject;
            if (projectNode == null && this.projectNodes.Count == 1)
                projectNode = this.projectNodes[0];
            if (projectNode == null)
                return;

            projectNode.ShowEditDeployConfigForm();
            ResyncLinearProject(projectNode);
        }

        /// <summary>
        /// Turns unchecking of uploaded files on or off for the selected project.
        /// </summary>
        public void ToggleAutoUncheck(object sender, EventArgs e)
        {
            ProjectNode projectNode = this.SelectedProject;
            if (projectNode == null || projectNode.DeployConfig == null)
                return;

            bool uncheck = !projectNode.DeployConfig.UncheckUploadedFiles;
            projectNode.ToggleAutoUncheck(uncheck);
            OleMenuCommand command = sender as OleMenuCommand;
            if (command != null)
                command.Checked = uncheck;
        }

        /// <summary>
        /// Reloads the solution's web projects on a worker, keeping the check and expansion of the
        /// items that are still there.
        /// </summary>
        public void RefreshSolution(object sender, EventArgs e)
        {
            RunWorker(ProcessMode.RefreshSolution, ReloadSolution);
        }

        /// <summary>
        /// Shows or hides the linear view.
        /// </summary>
        public void ToggleLinearView(object sender, EventArgs e)
        {
            SetLinearView(this.splitContainer.Panel2Collapsed);
        }

        /// <summary>
        /// Reads the selected node's remote items again from the server.
        /// </summary>
        public void RefreshRemoteProject(object sender, EventArgs e)
        {
            ProjectItemNode node = GetSelectedNode();
            if (node == null || node.ProjectNode == null)
                return;
            RunWorker(ProcessMode.RefreshingRemoteView, delegate
            {
                node.ProjectNode.RefreshRemoteView(node);
                UpdateStatus("Remote view refreshed");
            });
        }

        /// <summary>
        /// Shows the selected node's remote items, reading them from the server when not yet known.
        /// </summary>
        public void ShowRemoteProjectItems(object sender, EventArgs e)
        {
            ProjectItemNode node = GetSelectedNode();
            if (node == null || node.ProjectNode == null)
                return;
            RunWorker(ProcessMode.RefreshingRemoteView, delegate
            {
                node.ProjectNode.ShowRemoteView(node);
                UpdateStatus("Remote items shown");
            });
        }

        /// <summary>
        /// Hides the selected node's remote items.
        /// </summary>
        public void HideRemoteProjectItems(object sender, EventArgs e)
        {
            ProjectItemNode node = GetSelectedNode();
            if (node == null || node.ProjectNode == null)
                return;
            node.ProjectNode.HideRemoteView(node);
        }

        /// <summary>
        /// Downloads the selected remote items.
        /// </summary>
        public void DownloadRemoteProjectItems(object sender, EventArgs e)
        {
            ProjectNode projectNode = this.SelectedProject;
            if (projectNode == null)
                return;
            RunWorker(ProcessMode.DownloadingRemoteItems, projectNode.DownloadSelectedItems);
        }

        /// <summary>
        /// Deletes the selected items from the server, after asking.
        /// </summary>
        public void DeleteRemoteProjectItems(object sender, EventArgs e)
        {
            ProjectNode projectNode = this.SelectedProject;
            if (projectNode == null)
                return;

            string msg = string.Format("Delete the {0} selected item(s) from the server?", this.solutionTree.SelectedNodesNow().Count);
            if (MessageBox.Show(msg, "Dispatch", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            RunWorker(ProcessMode.DeleteRemoteItems, projectNode.DeleteSelectedRemoteItems);
        }

        /// <summary>
        /// Starts editing the selected node's label; the new name renames the remote item (see
        /// solutionTree_AfterLabelEdit).
        /// </summary>
        public void BeginRenameRemoteProjectItem(object sender, EventArgs e)
        {
            ProjectItemNode node = GetSelectedNode();
            if (node == null)
                return;

            this.solutionTree.LabelEdit = true;
            node.BeginEdit();
        }

        /// <summary>
        /// Shows the licence key form.
        /// </summary>
        public void EnterLicenseKey(object sender, EventArgs e)
        {
            using (LicenseKeyForm form = new LicenseKeyForm())
                form.ShowDialog();
        }

        /// <summary>
        /// Shows the about box.
        /// </summary>
        public void ShowAboutForm(object sender, EventArgs e)
        {
            using (AboutForm form = new AboutForm())
                form.ShowDialog();
        }

        /// <summary>
        /// Opens the help page (Stons.HelpUrl).
        /// </summary>
        public void ShowHelp(object sender, EventArgs e)
        {
            OpenUrl(Stons.HelpUrl);
        }

        /// <summary>
        /// Checks for a new version, with messages.
        /// </summary>
        public void CheckForUpdate(object sender, EventArgs e)
        {
            Functions.CheckForUpdate(false);
        }

        /// <summary>
        /// Shows the bug report form.
        /// </summary>
        public void ReportBug(object sender, EventArgs e)
        {
            Functions.ReportBug(null, null);
        }

        /// <summary>
        /// Shows the Dispatch options page.
        /// </summary>
        public void ShowOptions(object sender, EventArgs e)
        {
            Functions.ShowOptions();
        }

        private void purchaseLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenUrl(Stons.PurchaseUrl);
        }

        internal static void OpenUrl(string url)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start("xdg-open", "\"" + url + "\"");
                else
                    Process.Start(url);
            }
            catch (Exception ex)
            {
                Functions.TraceError("Opening " + url, ex, false);
            }
        }
        #endregion
    }
}
