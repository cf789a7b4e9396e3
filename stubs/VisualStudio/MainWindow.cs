// Stand-in for Visual Studio's main window: menu bar, Solution Explorer, docked tool windows and the Output
// pane; menus and toolbars carry the package's commands from its command table.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace VisualStudio
{
    /// <summary>
    /// Imitates Visual Studio's main window for the Ide host. It holds a menu bar, a Solution
    /// Explorer tree, docked tool-window panels and an Output pane. Menus, toolbars and context
    /// menus are built from the package's command table and re-queried on a timer. Tree selection
    /// is reported to the Ide's selection service, and right clicks open the context menu for the
    /// node's kind. RefreshProject rebuilds a project's nodes without re-raising the selection.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        /// <summary>What a Solution Explorer node stands for.</summary>
        private sealed class NodeInfo
        {
            public HierarchyObject Hierarchy;
            public string Path;
            public int ContextMenu;
        }

        private readonly Ide ide;
        private readonly MenuStrip menu = new MenuStrip { Name = "MainMenu" };
        private readonly SplitContainer mainSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        private readonly SplitContainer topSplit = new SplitContainer { Dock = DockStyle.Fill };
        private readonly TreeView tree = new TreeView { Name = "SolutionExplorer", Dock = DockStyle.Fill, HideSelection = false };
        private readonly ToolStrip solutionToolbar = new ToolStrip { Name = "SolutionExplorerToolbar", GripStyle = ToolStripGripStyle.Hidden };
        private readonly TextBox output = new TextBox { Name = "Output", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 8.25f) };
        private readonly StringBuilder outputText = new StringBuilder();
        private readonly List<ToolStrip> toolbars = new List<ToolStrip>();
        private readonly HashSet<Control> shownPanels = new HashSet<Control>();
        /// <summary>
        /// Command status is polled every 500 ms, rather than being updated when idle as Visual
        /// Studio does.
        /// </summary>
        private readonly Timer commandTimer = new Timer { Interval = 500 };
        private bool quietSelection;

        internal MainWindow(Ide ide)
        {
            this.ide = ide;
            this.Text = Path.GetFileName(ide.Solution.Folder) + " - Visual Studio";
            this.Size = new Size(1200, 800);
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(0, 0);

            // Menu bar: the host's own menus, then the package's main menus.
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("E&xit", null, delegate { this.Close(); });
            ToolStripMenuItem view = new ToolStripMenuItem("&View");
            view.DropDownItems.Add("Solution &Explorer", null, delegate { this.FocusSolutionExplorer(); });
            view.DropDownItems.Add("&Output", null, delegate { this.ShowPanel(this.OutputPanel, true); });
            ToolStripMenuItem tools = new ToolStripMenuItem("&Tools");
            tools.DropDownItems.Add("&Options...", null, delegate { this.ide.ExecuteCommand("Tools.Options", ""); });
            this.menu.Items.AddRange(new ToolStripItem[] { file, view, tools });
            foreach (CommandTable.Entry e in ide.Table.MainMenus())
                this.menu.Items.Add(ide.Table.BuildItem(e, () => ide.Commands, false));

            // Solution Explorer with its toolbar, the tool window area, the Output pane.
            Label solutionHeader = Header("Solution Explorer");
            this.solutionToolbar.Items.AddRange(ide.Table.BuildItems(new CommandID(CommandTable.guidSHLMainMenu, CommandTable.IDM_VS_TOOL_PROJWIN), () => ide.Commands, true).ToArray());
            this.toolbars.Add(this.solutionToolbar);
            this.topSplit.Panel1.Controls.Add(this.tree);
            this.topSplit.Panel1.Controls.Add(this.solutionToolbar);
            this.topSplit.Panel1.Controls.Add(solutionHeader);
            this.topSplit.Panel2Collapsed = true;
            // There is a single Output text box with no separate panes; everything written goes
            // into it.
            this.OutputPanel = new Panel { Dock = DockStyle.Fill };
            this.OutputPanel.Controls.Add(this.output);
            this.OutputPanel.Controls.Add(Header("Output"));
            this.mainSplit.Panel1.Controls.Add(this.topSplit);
            this.mainSplit.Panel2.Controls.Add(this.OutputPanel);
            this.Controls.Add(this.mainSplit);
            this.Controls.Add(this.menu);
            this.MainMenuStrip = this.menu;
            this.shownPanels.Add(this.OutputPanel);

            this.tree.AfterSelect += (s, e) => { if (!this.quietSelection) this.RaiseSelection(e.Node); };
            this.tree.NodeMouseClick += this.TreeNodeMouseClick;
            this.commandTimer.Tick += delegate { this.RefreshCommands(); };
            this.Load += delegate
            {
                this.mainSplit.SplitterDistance = this.mainSplit.Height - 200;
                this.topSplit.SplitterDistance = 320;
                this.commandTimer.Start();
            };
            this.FormClosing += (s, e) => e.Cancel = !this.ide.Shutdown();
            this.FormClosed += delegate { this.commandTimer.Dispose(); };
        }

        /// <summary>The Output pane's panel.</summary>
        internal Panel OutputPanel { get; }

        /// <summary>The last context menu shown (built from the command table).</summary>
        internal ContextMenuStrip LastContextMenu { get; private set; }

        private static Label Header(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleLeft, BackColor = SystemColors.ActiveCaption, ForeColor = SystemColors.ActiveCaptionText };
        }

        #region Threading
        /// <summary>Runs <paramref name="action"/> on the UI thread.</summary>
        internal void UI(Action action)
        {
            if (this.InvokeRequired)
                this.Invoke(action);
            else
                action();
        }

        internal T UI<T>(Func<T> f)
        {
            return this.InvokeRequired ? (T)this.Invoke(f) : f();
        }
        #endregion

        #region Tool windows and panels
        /// <summary>Docks a tool window pane (hidden until its frame shows): caption, toolbar from the command table, its Window; creates the control's handle.</summary>
        internal Panel DockToolWindow(ToolWindowPane pane)
        {
            Control control = (Control)pane.Window;
            Panel panel = new Panel { Dock = DockStyle.Fill, Visible = false };
            control.Dock = DockStyle.Fill;
            panel.Controls.Add(control);
            if (pane.ToolBar != null)
            {
                ToolStrip strip = new ToolStrip { Name = "ToolWindowToolbar", GripStyle = ToolStripGripStyle.Hidden };
                strip.Items.AddRange(this.ide.Table.BuildItems(pane.ToolBar, () => this.ide.Commands, true).ToArray());
                panel.Controls.Add(strip);
                this.toolbars.Add(strip);
            }
            panel.Controls.Add(Header(pane.Caption));
            this.topSplit.Panel2.Controls.Add(panel);
            IntPtr handle = control.Handle;
            return panel;
        }

        /// <summary>Shows or hides a docked panel (a tool window or the Output pane).</summary>
        internal void ShowPanel(Control panel, bool show)
        {
            if (show)
                this.shownPanels.Add(panel);
            else
                this.shownPanels.Remove(panel);
            if (panel == this.OutputPanel)
            {
                this.mainSplit.Panel2Collapsed = !show;
                return;
            }
            panel.Visible = show;
            if (show)
                panel.BringToFront();
            this.topSplit.Panel2Collapsed = !this.topSplit.Panel2.Controls.Cast<Control>().Any(c => this.shownPanels.Contains(c));
        }

        internal bool IsPanelShown(Control panel)
        {
            return this.shownPanels.Contains(panel);
        }

        /// <summary>Brings the Solution Explorer into view and focuses it.</summary>
        internal void FocusSolutionExplorer()
        {
            this.topSplit.Panel1Collapsed = false;
            this.tree.Focus();
        }
        #endregion

        #region Output
        /// <summary>Everything written to the Output pane.</summary>
        internal string OutputText
        {
            get { lock (this.outputText) return this.outputText.ToString(); }
        }

        /// <summary>Appends to the Output pane (from any thread).</summary>
        internal void AppendOutput(string text)
        {
            lock (this.outputText)
                this.outputText.Append(text);
            if (this.IsHandleCreated && !this.IsDisposed)
                this.BeginInvoke(new Action(() => this.output.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine))));
        }
        #endregion

        #region Menus
        /// <summary>Re-queries the commands of the toolbars and of the package's main menus.</summary>
        internal void RefreshCommands()
        {
            IMenuCommandService commands = this.ide.Commands;
            foreach (ToolStrip strip in this.toolbars)
                CommandTable.Refresh(strip.Items, commands);
            CommandTable.Refresh(this.menu.Items, commands);
        }

        /// <summary>Shows the command table's menu <paramref name="menuId"/> at screen point <paramref name="screen"/> if any of its items is visible.</summary>
        internal void ShowContextMenu(CommandID menuId, Point screen)
        {
            if (this.LastContextMenu != null)
                this.LastContextMenu.Dispose();
            this.LastContextMenu = new ContextMenuStrip();
            this.LastContextMenu.Items.AddRange(this.ide.Table.BuildItems(menuId, () => this.ide.Commands, false).ToArray());
            if (CommandTable.Refresh(this.LastContextMenu.Items, this.ide.Commands))
                this.LastContextMenu.Show(screen);
        }
        #endregion

        #region Solution Explorer
        /// <summary>Fills the Solution Explorer: the solution, its projects and their folders and files.</summary>
        internal void LoadSolutionTree()
        {
            this.tree.Nodes.Clear();
            TreeNode root = new TreeNode("Solution '" + Path.GetFileName(this.ide.Solution.Folder) + "'")
            {
                Tag = new NodeInfo { Hierarchy = this.ide.SolutionHierarchy, Path = this.ide.Solution.Folder, ContextMenu = CommandTable.IDM_VS_CTXT_SOLNNODE },
            };
            this.tree.Nodes.Add(root);
            foreach (HierarchyObject project in this.ide.Hierarchies)
                this.AddProjectNode(project);
            root.Expand();
        }

        internal void AddProjectNode(HierarchyObject project)
        {
            TreeNode node = new TreeNode(project.Project.Name)
            {
                Tag = new NodeInfo { Hierarchy = project, Path = project.Root, ContextMenu = project.Project.IsWebSite ? CommandTable.IDM_VS_CTXT_WEBPROJECT : CommandTable.IDM_VS_CTXT_PROJNODE },
            };
            this.FillFolder(node, project, project.Root);
            this.tree.Nodes[0].Nodes.Add(node);
            node.Expand();
        }

        private void FillFolder(TreeNode parent, HierarchyObject project, string folder)
        {
            bool web = project.Project.IsWebSite;
            // Every folder and file on disk is shown, unlike Visual Studio, where an ordinary
            // project lists only its project items.
            foreach (string dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                TreeNode node = new TreeNode(Path.GetFileName(dir)) { Tag = new NodeInfo { Hierarchy = project, Path = dir, ContextMenu = web ? CommandTable.IDM_VS_CTXT_WEBFOLDER : CommandTable.IDM_VS_CTXT_FOLDERNODE } };
                this.FillFolder(node, project, dir);
                parent.Nodes.Add(node);
            }
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                parent.Nodes.Add(new TreeNode(Path.GetFileName(file)) { Tag = new NodeInfo { Hierarchy = project, Path = file, ContextMenu = web ? CommandTable.IDM_VS_CTXT_WEBITEMNODE : CommandTable.IDM_VS_CTXT_ITEMNODE } });
        }

        /// <summary>Re-reads a project's folders and files, keeping the selection without raising it again.</summary>
        internal void RefreshProject(HierarchyObject project)
        {
            TreeNode node = this.tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => ((NodeInfo)n.Tag).Hierarchy == project);
            string selected = this.tree.SelectedNode == null ? null : ((NodeInfo)this.tree.SelectedNode.Tag).Path;
            this.quietSelection = true;
            this.tree.BeginUpdate();
            node.Nodes.Clear();
            this.FillFolder(node, project, project.Root);
            node.Expand();
            TreeNode again = selected == null ? null : this.FindNode(selected);
            if (again != null)
                this.tree.SelectedNode = again;
            this.tree.EndUpdate();
            this.quietSelection = false;
        }

        private TreeNode FindNode(string path)
        {
            // Trailing separators are trimmed so that a folder path ending in a slash matches its
            // node.
            path = path.TrimEnd(Path.DirectorySeparatorChar, '\\');
            Stack<TreeNode> nodes = new Stack<TreeNode>(this.tree.Nodes.Cast<TreeNode>());
            while (nodes.Count > 0)
            {
                TreeNode node = nodes.Pop();
                if (string.Equals(((NodeInfo)node.Tag).Path, path, StringComparison.OrdinalIgnoreCase))
                    return node;
                foreach (TreeNode child in node.Nodes)
                    nodes.Push(child);
            }
            return null;
        }

        /// <summary>Selects the node of <paramref name="path"/> and raises the selection event.</summary>
        internal void SelectInSolutionExplorer(string path)
        {
            TreeNode node = this.FindNode(path);
            if (node == null)
                throw new ArgumentException("Not in Solution Explorer: " + path, "path");
            if (this.tree.SelectedNode == node)
                this.RaiseSelection(node);
            else
                this.tree.SelectedNode = node;
        }

        private void RaiseSelection(TreeNode node)
        {
            NodeInfo info = (NodeInfo)node.Tag;
            this.ide.Selection.Raise(info.Hierarchy.Proxy, info.Hierarchy.ItemId(info.Path));
        }

        private void TreeNodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;
            this.tree.SelectedNode = e.Node;
            this.ShowContextMenu(new CommandID(CommandTable.guidSHLMainMenu, ((NodeInfo)e.Node.Tag).ContextMenu), this.tree.PointToScreen(e.Location));
        }
        #endregion
    }
}
