/*
 * Mirrors one Visual Studio project's folder as a tree of ProjectItemNode objects and deploys it
 * over FTP using the deploy.config in the project folder. Nodes are kept in nodeCache under their
 * lowercased local path. Loading walks the disk through DoIgnore and IsHidden, RefreshNodes
 * reconciles the cache with the disk, and a watcher started two seconds after construction checks
 * files whose last write time changes. Uploads, downloads, remote deletes and renames go through
 * the client held in SolutionControl.Ftp, translate paths with GetRemoteFromLocalPath and
 * GetLocalFromRemotePath, and stamp deployConfig.UploadLog. Remote listings become RemoteItem
 * objects kept in remoteNodes and are merged into the same tree, where remote-only entries are
 * shown or hidden per subtree. Most tree changes are marshalled to the UI thread with
 * SolutionControl.Invoke, because these methods may run on other threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using Xceed.Ftp;
using TalleZa.Library;
using TalleZa.Library.Windows.Controls;
using FileInfo=System.IO.FileInfo;
using Project=EnvDTE.Project;
using ProjectItem=EnvDTE.ProjectItem;
using Thread=System.Threading.Thread;
using Timer = System.Timers.Timer;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// Encapsulates a visual studio project.
    /// </summary>
    public class ProjectNode:IDisposable
    {
        #region member fields
        /// <summary>
        /// Set once in Initialize from Functions.GetWebProjectType. When it is WebApplication,
        /// Initialize adds source files, project files and the obj and properties folders to
        /// internalFilters.
        /// </summary>
        private WebProjectType webProjectType;
        /// <summary>
        /// Wildcard patterns built once in Initialize. DoIgnore tries them before the patterns in
        /// deployConfig.IgnoreFilters, so anything they match is never loaded, refreshed or
        /// uploaded.
        /// </summary>
        private ArrayList internalFilters;
        /// <summary>
        /// Assign this through the Project property rather than directly, because the setter also
        /// reloads deployConfig from the project folder.
        /// </summary>
        private Project project;
        /// <summary>
        /// Created by StartFileSystemWatcher and null until then. DownloadSelectedItems turns its
        /// events off while it writes files and turns them back on afterwards.
        /// </summary>
        private FileSystemWatcher fileSystemWatcher;
        /// <summary>
        /// Cached by the ProjectPath getter. Once it holds a non-null value it is reused for the
        /// life of this instance.
        /// </summary>
        private string projectPath;
        /// <summary>
        /// Becomes true at the end of Initialize. Initialize only arms the watcher-start timer
        /// while this is still false.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// The owning control. It supplies both trees, the shared Ftp client, the status and
        /// progress UI, and Invoke for running code on the UI thread.
        /// </summary>
        private SolutionControl solutionControl;
        /// <summary>
        /// A null value means the project has no deploy.config. Most operations return early in
        /// that case, and DoIgnore must not be reached without it.
        /// </summary>
        private DeployConfig deployConfig;
        /// <summary>
        /// Each node which gets added to the tree is holistically cached here, irrelevant of the presentation (local, remote next to their counterparts, remote aggregated in a black hole section)
        /// </summary>
        private SortedDictionary<string, ProjectItemNode> nodeCache = new SortedDictionary<string, ProjectItemNode>();
        /// <summary>
        /// Maps a lowercased file path to its EnvDTE ProjectItem. It only holds paths that are also
        /// in nodeCache, and CacheProjectItems rebuilds it after every load or refresh.
        /// </summary>
        private Dictionary<string, ProjectItem> projectItems = new Dictionary<string, EnvDTE.ProjectItem>();
        /// <summary>
        /// RemoteItem objects for items known on the server, keyed by lowercased local path like
        /// nodeCache. SetRemoteItemVisibility walks this dictionary to add or remove remote-only
        /// nodes and to set tooltips.
        /// </summary>
        private Dictionary<string, RemoteItem> remoteNodes = new Dictionary<string, RemoteItem>();
        /// <summary>
        /// Tree node for the project folder. The first LoadProjectFiles creates it, and later loads
        /// clear and reuse it so that it keeps its place in the solution tree.
        /// </summary>
        private ProjectItemNode root;
        #endregion

        #region public methods
        /// <summary>
        /// The Project setter runs first and loads deploy.config. Initialize therefore sees the
        /// config when it decides whether to load child nodes and whether to start the watcher.
        /// </summary>
        public ProjectNode(SolutionControl slnControl, Project proj)
        {
            this.solutionControl = slnControl;
            this.Project = proj;
            Initialize();
        }

        /// <summary>
        /// The finalizer only stops the watcher. No other resource is released here.
        /// </summary>
        ~ProjectNode()
        {
            this.Dispose();
        }

        /// <summary>
        /// Only the watcher is torn down. The tree, the caches and the FTP client held by
        /// SolutionControl are left as they are.
        /// </summary>
        public void Dispose()
        {
            DisposeFileSystemWatcher();
        }

        /// <summary>
        /// Safe to call repeatedly. Any exception thrown while stopping the watcher is swallowed,
        /// and the field keeps its reference until StartFileSystemWatcher replaces it.
        /// </summary>
        public void DisposeFileSystemWatcher()
        {
            if (this.fileSystemWatcher != null)
            {
                try
                {
                    // Raising events is switched off before disposal so that no change callback is
                    // delivered to a watcher that is going away.
                    this.fileSystemWatcher.EnableRaisingEvents = false;
                    this.fileSystemWatcher.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Decides which extra internal filters Initialize adds. Setting it later does not rebuild
        /// internalFilters.
        /// </summary>
        public WebProjectType WebProjectType
        {
            get { return webProjectType; }
            set { webProjectType = value; }
        }

        #endregion

        #region properties
        /// <summary>
        /// Exposes the live cache itself, not a copy. Callers that add or remove entries change the
        /// state this class works from.
        /// </summary>
        public SortedDictionary<string, ProjectItemNode> NodeCache
        {
            get { return nodeCache; }
        }

        /// <summary>
        /// Rebuilt by CacheProjectItems. A dictionary assigned through the setter is cleared and
        /// refilled by the next refresh.
        /// </summary>
        public Dictionary<string, ProjectItem> ProjectItems
        {
            get { return projectItems; }
            set { projectItems = value; }
        }

        public SolutionControl SolutionControl
        {
            get { return solutionControl; }
        }

        /// <summary>
        /// Resolves the path through Functions.GetProjectPath on first use. A null result is not
        /// stored, so every access retries the lookup until it returns a value.
        /// </summary>
        public string ProjectPath
        {
            get
            {
                if (this.projectPath == null)
                {
                    this.projectPath = Functions.GetProjectPath(this.Project);
                }
                return projectPath;
            }
        }

        /// <summary>
        /// Setting a project reloads deploy.config from its folder. Setting null, or a project
        /// whose path cannot be resolved, sets deployConfig to null.
        /// </summary>
        public Project Project
        {
            get { return project; }
            set
            {
                project = value;
                // Reading ProjectPath here is also what first resolves and caches the project
                // path.
                if (value != null && this.ProjectPath != null)
                {
                    // The config is always read from "deploy.config" in the project root. The
                    // "*\deploy.config" internal filter keeps that same file out of the tree and
                    // out of uploads.
                    this.deployConfig = DeployConfig.Load(Path.Combine(this.ProjectPath, "deploy.config"));
                }
                else
                {
                    // Leaves the project unconfigured. LoadProjectFiles then builds only the root
                    // node, and FTP operations report that no config exists or return early.
                    this.deployConfig = null;
                }
            }
        }

        /// <summary>
        /// Assigned by LoadProjectFiles. RefreshNodes, ResetLocalTimeStamp, GetCheckedFiles and
        /// ClearRemoteNodesCompletely all start from this node.
        /// </summary>
        public ProjectItemNode Root
        {
            get { return root; }
            set { root = value; }
        }

        /// <summary>
        /// A config assigned here is replaced by the next RefreshNodes, which always reloads
        /// deploy.config from disk.
        /// </summary>
        public DeployConfig DeployConfig
        {
            get { return deployConfig; }
            set { deployConfig = value; }
        }
        #endregion
        #region private methods

        #region file/folder load

        /// <summary>
        /// Rebuilds nodeCache from scratch: root first, then the whole folder below it when a
        /// config exists. Exceptions are traced rather than thrown, and the cache may then be
        /// partly filled.
        /// </summary>
        internal void LoadProjectFiles()
        {
            try
            {
                // Clearing first means RefreshNodes and QuickEnsureItemExists see an empty cache
                // if the load stops early. The next RefreshNodes then does a full load again.
                this.nodeCache.Clear();

                if (this.ProjectPath == null)
                {
                    string name = Path.GetFileName(this.project.Name); // this FileName is a project NAME not path
                    // Placeholder root with icon index 0. It gets no LocalPath and is not cached,
                    // so later cache-based passes find nothing for this project.
                    this.root = new ProjectItemNode(string.Format("{0} - Unable to locate project path", name), 0);
                    this.root.ItemType = ProjectItemType.Project;
                    return;
                }

                DirectoryInfo dirInfo = new DirectoryInfo(this.ProjectPath);

                // Reusing the existing root keeps its position in the solution tree. Its children
                // are detached and it becomes the cache's first entry again.
                if (this.root != null)
                {
                    // The root is unchecked before its children are cleared, so the check state is
                    // reset before the subtree is rebuilt.
                    this.SolutionControl.SolutionTree.SetNodeCheckState(this.root, CheckState.Unchecked);
                    this.SolutionControl.SolutionTree.ClearChildNodes(this.root);
                    // Every cache key is the lowercased local path. Lookups elsewhere always
                    // lowercase before reading, so two paths differing only in case share one
                    // entry.
                    this.nodeCache.Add(this.root.LocalPath.ToLower(), this.root);
                }

                else
                {
                    // First load: the root is built from the resolved project folder and uses the
                    // "projecticonnode" icon from SolutionControl.
                    this.root = new ProjectItemNode(dirInfo.Name, this.SolutionControl.GetIconIndex("projecticonnode"));
                    this.root.DirectoryInfo = dirInfo;
                    this.root.LocalPath = dirInfo.FullName;
                    this.root.ItemType = ProjectItemType.Project;
                    this.root.ProjectNode = this;
                    this.nodeCache.Add(this.root.LocalPath.ToLower(), this.root);

                    // The root's RemoteItem mirrors its paths. Its ItemType is Project, so the
                    // conditional maps it to FtpItemType.Directory.
                    this.root.RemoteItem.RemotePath = this.root.RemotePath;
                    this.root.RemoteItem.LocalPath = this.root.LocalPath;
                    this.root.RemoteItem.ItemType = this.root.ItemType == ProjectItemType.File ? FtpItemType.File : FtpItemType.Directory;
                }


                // project files can only be parsed once per project for performance reasons
                // it is assumed that changes will not occur after the file list is loaded

                if (this.deployConfig != null)
                    AddChildNodes(this.root);
            }
            catch (Exception ex)
            {
                // Tracing instead of rethrowing lets construction and refresh carry on with
                // whatever was loaded.
                Functions.TraceError("Loading project files", ex, true);
            }
        }



        /// <summary>
        /// Depth-first walk of the disk. All subfolders of a folder are handled, each fully
        /// recursed, before that folder's files. Where each node lands among its siblings is
        /// decided by AddItemNode, not by this order.
        /// </summary>
        private void AddChildNodes(ProjectItemNode parent)
        {
            foreach (DirectoryInfo directoryInfo in parent.DirectoryInfo.GetDirectories())
            {
                // A trailing backslash is added for the filter check so that folder patterns such
                // as "*\obj\*" match the folder itself: "c:\site\obj" is tested as "c:\site\obj\".
                string path = directoryInfo.FullName.TrimEnd("\\".ToCharArray()) + "\\";
                // The hidden check uses the path without the trailing separator, because IsHidden
                // tests whether the path exists.
                if ((!DoIgnore(path) && !IsHidden(directoryInfo.FullName)))
                {
                    // AddItemNode returns the new node, which then becomes the parent for this
                    // folder's own contents.
                    ProjectItemNode newParentNode = AddItemNode(parent, directoryInfo.FullName, ProjectItemType.Directory, null);
                    AddChildNodes(newParentNode);
                }
            }

            // Files are filtered the same way. Ignored or hidden files get no node, so they are
            // not in the cache and cannot be checked for upload.
            foreach (FileInfo fileInfo in parent.DirectoryInfo.GetFiles())
            {
                if (!DoIgnore(fileInfo.FullName) && !IsHidden(fileInfo.FullName))
                {
                    AddItemNode(parent, fileInfo.FullName, ProjectItemType.File, null);
                }
            }
        }

        /// <summary>
        /// Returns true only for an existing file or folder that has the Hidden attribute. A path
        /// that does not exist is reported as not hidden.
        /// </summary>
        internal bool IsHidden(string path)
        {
            if (File.Exists(path))
            {
                FileInfo finfo = new FileInfo(path);
                if ((finfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    return true;
                }
            }
            // Checked separately because a folder path fails File.Exists. A path that is neither a
            // file nor a folder falls through to false.
            if (Directory.Exists(path))
            {
                DirectoryInfo dinfo = new DirectoryInfo(path);
                if ((dinfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region file/folder refresh

        /// <summary>
        /// Reconciles the tree with the disk and with a freshly read deploy.config. The suspend
        /// flag wraps the work in BeginUpdate/EndUpdate on both trees so that the UI redraws once.
        /// </summary>
        internal void RefreshNodes(bool suspend)
        {
            //if any file or diretory asked to be ignored has become unignored since last project file load, load 
            //info associated with them to view. If directories or files have been deleted locally since the last load,
            // remove them from the view.
            this.deployConfig = DeployConfig.Load(Path.Combine(this.ProjectPath, "deploy.config"));
            // Without a config the root stays but its children and both caches are emptied. This
            // happens before BeginUpdate, so there is no EndUpdate to pair.
            if (this.deployConfig == null)
            {
                Root.Nodes.Clear();
                nodeCache.Clear();
                remoteNodes.Clear();
                return;
            }
            // These BeginUpdate calls are matched by the EndUpdate calls at the end of the method,
            // in reverse order.
            if (suspend)
            {
                this.SolutionControl.SolutionTree.BeginUpdate();
                this.solutionControl.LinearTree.BeginUpdate();
            }

            // An empty cache means nothing has been loaded yet, for example after an earlier
            // refresh found no config, so a full load is done instead of the incremental pass.
            if (this.NodeCache.Count == 0)
                LoadProjectFiles();
            else
            {
                // The order matters: stale nodes are dropped or demoted first, then new disk items
                // are added, and only then can the linear view be checked for nodes left without a
                // hierarchy parent.
                RemoveNonExistentItems();

                // The incremental scan starts at LocalMonitorPath from the config, not at
                // ProjectPath.
                QuickParseAddRecurse(this.DeployConfig.LocalMonitorPath);

                // in case there are any orphaned nodes in the linear tree, remove them
                EnsureOrphanedLinearNodesSafe();
            }

            // Runs after either branch because the set of cached paths may have changed.
            CacheProjectItems();
            if (suspend)
            {
                this.solutionControl.LinearTree.EndUpdate();
                this.SolutionControl.SolutionTree.EndUpdate();
            }
        }

        /// <summary>
        /// For every cached node that is now hidden, missing or ignored: a New node is removed from
        /// the cache and the tree, and a node present on both sides is demoted to remote-only and
        /// unchecked. Remote-only nodes and nodes in other states are left alone.
        /// </summary>
        private void RemoveNonExistentItems()
        {
            // look for files that don't exist anymore
            List<ProjectItemNode> removeList = new List<ProjectItemNode>();
            foreach (KeyValuePair<string, ProjectItemNode> kvp in nodeCache)
            {
                // The flag is set when the node's local path no longer counts as part of the
                // project.
                bool setChecked = false;
                if (IsHidden(kvp.Value.LocalPath) || !ItemExists(kvp.Value.LocalPath) || DoIgnore(kvp.Value.LocalPath))
                {
                    setChecked = true;
                }

                // Remote-only nodes are excluded because their local path is expected to be
                // absent.
                if (kvp.Value.RemoteItem.ItemStatus != ItemStatus.ExistsRemotelyNotLocally)
                {
                    if (setChecked)
                    {
                        // New nodes are collected and removed after the loop, because removing
                        // from nodeCache while enumerating it would throw.
                        if (kvp.Value.RemoteItem.ItemStatus == ItemStatus.New)
                            removeList.Add(kvp.Value);

                        // The node still exists on the server, so it stays in the tree as a
                        // remote-only entry instead of being removed.
                        if (kvp.Value.RemoteItem.ItemStatus == ItemStatus.ExistsLocallyAndRemotely)
                        {
                            kvp.Value.RemoteItem.ItemStatus = ItemStatus.ExistsRemotelyNotLocally;
                            // The tree is changed on the UI thread. When the remote view is not
                            // showing, SetRemoteItemVisibility(false) takes remote-only entries
                            // under this node off the tree.
                            SolutionControl.Invoke(
                                new MethodInvoker(
                                    delegate { SolutionControl.SolutionTree.SetNodeCheckState(kvp.Value, CheckState.Unchecked);
                                                if(!kvp.Value.RemoteItem.Visible)
                                                SetRemoteItemVisibility(kvp.Value, false); }));
                        }
                    }
                }
            }

            // Second pass over the collected New nodes, now that enumeration of nodeCache has
            // finished.
            foreach (ProjectItemNode node in removeList)
            {
                // Both caches use the same lowercased key, so the entry is removed from each with
                // that one key.
                nodeCache.Remove(node.LocalPath.ToLower());
                if (remoteNodes.ContainsKey(node.LocalPath.ToLower()))
                    remoteNodes.Remove(node.LocalPath.ToLower());

                // The check state is cleared before removal, as in LoadProjectFiles, and both
                // steps run on the UI thread.
                SolutionControl.Invoke(
                    new MethodInvoker(
                        delegate
                        {
                            SolutionControl.SolutionTree.SetNodeCheckState(node, CheckState.Unchecked);
                            SolutionControl.SolutionTree.RemoveNode(node);
                        }));
            }
        }

        // get all solution items into a dictionary for easier retrieval later
        private void CacheProjectItems()
        {
            // Only items whose first file name is already in nodeCache are kept, so call this
            // after the cache has been filled.
            projectItems.Clear();
            CacheProjectItemsRecurse(Project.ProjectItems);
        }

        // add all items of this project into the dictionary
        private void CacheProjectItemsRecurse(EnvDTE.ProjectItems items)
        {
            // A project item with no sub-items can yield a null collection, which ends this branch
            // of the recursion.
            if (items == null)
                return;

            foreach (ProjectItem item in items)
            {
                // EnvDTE file name indexes start at 1. The name is lowercased so it matches
                // nodeCache keys.
                string file = item.get_FileNames(1).ToLower();
                if (!String.IsNullOrEmpty(file))
                {
                    // When two project items share a file path, the first one found is kept and
                    // later ones are skipped instead of throwing on Add.
                    if (NodeCache.ContainsKey(file) && !projectItems.ContainsKey(file))
                    {
                        this.projectItems.Add(file, item);
                    }
                    // The recursion only descends into items that have a non-empty file name and a
                    // FileCount above zero.
                    if (item.FileCount > 0)
                        CacheProjectItemsRecurse(item.ProjectItems);
                }
            }
        }

        /// <summary>
        /// Performs a fast iteration of the project folder.  Ensures that all items have icons, and also checks
        /// both the case and checked state of the node.  This allows corrections to be made as performance is improved
        /// and will cascade to the linear view.
        /// </summary>
        /// <param name="parentDir"></param>
        private void QuickParseAddRecurse(string parentDir)
        {
            // first, ensure that the parent exists.  this fixes a timeout issue where initial parse aborts black hole nodes.

            bool ensured = QuickEnsureItemExists(parentDir, ProjectItemType.Directory);
            // The folder must already be cached or be added now. False, which happens for an
            // ignored or hidden folder, an uncached parent or an error, skips the whole subtree.
            if (!ensured)
                return;

            // Also catches a folder that was cached earlier and has since become hidden; the
            // uncached case was already rejected inside QuickEnsureItemExists.
            if (IsHidden(parentDir))
                return;

            // Files and folders are sorted with PathSorter so that nodes are ensured in a stable
            // order. Every file of this folder is handled before any subfolder is entered.
            string[] files = Directory.GetFiles(parentDir);
            List<string> fileList = new List<string>(files);
            PathSorter pathSorter = new PathSorter();
            fileList.Sort(pathSorter);

            string[] directories = Directory.GetDirectories(parentDir);
            List<string> dirList = new List<string>(directories);
            dirList.Sort(pathSorter);

            // The result is ignored for files: an ignored or failing file is simply not added and
            // the scan goes on.
            foreach (string file in fileList)
            {
                QuickEnsureItemExists(file, ProjectItemType.File);
            }

            // Each subfolder is recursed into. Its own ensure call is what stops the descent into
            // ignored or hidden folders.
            foreach (string dir in dirList)
            {
                QuickParseAddRecurse(dir);
            }
        }

        /// <summary>
        /// Returns true when the path ends up cached or already was. When uncached, the path is
        /// filtered, hung under its cached parent, checked and mirrored to the linear view. When
        /// cached, the node's text is set to the disk's spelling and a remote-only node is marked
        /// as existing on both sides.
        /// </summary>
        private bool QuickEnsureItemExists(string ioPath, ProjectItemType type)
        {
            try
            {
                // The lowercased form is the cache key. ioPath keeps the disk's casing for the
                // node text and the filter checks.
                string lpath = ioPath.ToLower();
                if (!nodeCache.ContainsKey(lpath))
                {
                    // if this item is ignored, return false and stop propagating up
                    if (DoIgnore(ioPath) || DoIgnore(Path.GetDirectoryName(ioPath)))
                        return false;

                    // Hidden uncached items are rejected here so that they never get a node.
                    if (IsHidden(lpath))
                        return false;

                    // The parent lookup throws when the parent is not cached. The catch below
                    // traces that and returns false, which stops QuickParseAddRecurse from
                    // descending further.
                    string parentPath = Path.GetDirectoryName(lpath);
                    try
                    {
                        ProjectItemNode parentNode = nodeCache[parentPath.ToLower()];
                        ProjectItemNode tn = AddItemNode(parentNode, ioPath, type, null);

                        // Items that appear after the last load are checked so that they are
                        // picked up by GetCheckedFiles for the next upload.
                        SolutionControl.SolutionTree.UpdateToChecked(tn);
                        SolutionControl.SolutionTree.SetNodeCheckState(tn, CheckState.Checked);

                        // fix the linear view to match the hierarchy view
                        SolutionControl.EnsureLinearMatchesHierarchy(tn);
                    }
                    catch (Exception ex)
                    {
                        // Reaching here leaves the item uncached. A later refresh tries again,
                        // because the item is still missing from the cache.
                        Functions.TraceError("Ensuring parent item", ex, true);
                        return false;
                    }



                }
                else
                {
                    // this function recurses upwards to get the parent item. Since the parent item wasn't encountered
                    // until the call stack unwinds, it's possible that a child node came first.  So, if the parent node
                    // needs to change status to anything but newly added, the child node needs to change as well.
                    try
                    {
                        ProjectItemNode trueNode = nodeCache[lpath];
                        // Fixes the displayed name when only the case changed on disk: a node
                        // shown as "default.aspx" becomes "Default.aspx" if that is what
                        // Directory.GetFiles returned.
                        if (trueNode.Text != Path.GetFileName(ioPath))
                            trueNode.Text = Path.GetFileName(ioPath);

                        // A node demoted to remote-only by RemoveNonExistentItems has reappeared
                        // locally, so it is treated as present on both sides again.
                        if (trueNode.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
                        {
                            trueNode.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyAndRemotely;
                            SolutionControl.SolutionTree.UpdateToChecked(trueNode);                            
                        }
                    }
                    catch (Exception ex)
                    {
                        Functions.TraceError("Ensuring case", ex, true); 
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, for example in DoIgnore or Path.GetDirectoryName, is traced
                // and the item is treated as not ensured.
                Functions.TraceError("Ensuring item exists", ex, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the linear-tree cleanup on the UI thread, calling it directly when already there.
        /// </summary>
        private void EnsureOrphanedLinearNodesSafe()
        {
            if (SolutionControl.InvokeRequired)
                SolutionControl.Invoke(new MethodInvoker(() => EnsureOrphanedLinearNodes()));
            else
                EnsureOrphanedLinearNodes();
        }
        /// <summary>
        /// Cleans this project's branch of the linear tree. Children whose Tag is not a
        /// ProjectItemNode, whose hierarchy node has been detached, or whose file or folder is gone
        /// are removed. An emptied project node is removed too, and the linear view is hidden when
        /// the setting asks for it.
        /// </summary>
        private void EnsureOrphanedLinearNodes()
        {
            TreeNode projNode = SolutionControl.LinearTreeProjectNodeExists(this);

            if (projNode == null)
                return;

            SolutionControl.LinearTree.BeginUpdate();
            // Removals are collected first, because removing from projNode.Nodes while enumerating
            // it would change the collection under the loop.
            List<TreeNode> removeList = new List<TreeNode>();
            foreach (TreeNode childItemNode in projNode.Nodes)
            {
                ProjectItemNode trueNode = childItemNode.Tag as ProjectItemNode;
                // A null Parent means the hierarchy node was taken out of the solution tree, so
                // its linear twin no longer has anything to represent.
                if (trueNode == null || trueNode.Parent == null)
                {
                    removeList.Add(childItemNode);
                    continue;
                }

                // ItemExists only accepts File and Directory types, so a linear child whose node
                // is of any other type is also removed.
                if (!ItemExists(trueNode))
                    removeList.Add(childItemNode);
            }

            foreach (TreeNode removeNode in removeList)
            {
                removeNode.Remove();
            }

            // if empty, remove the project itself
            if (projNode.Nodes.Count == 0)
                projNode.Remove();

            // Stons.Settings.AutoDisplayLinear decides whether an empty linear tree is hidden
            // automatically.
            if (Stons.Settings.AutoDisplayLinear && SolutionControl.LinearTree.Nodes.Count == 0)
            {
                SolutionControl.HideLinearView();
            }

            // Matches the BeginUpdate above. Early exits only happen before that BeginUpdate.
            SolutionControl.LinearTree.EndUpdate();



        }


        #endregion

        #region tree state

        /// <summary>
        /// Reapplies a snapshot taken by PreserveTreeState to cached nodes under node. Saved state
        /// can expand, check and select, but it never collapses or unchecks. With checkExpandOnly
        /// only expansion and check state are restored.
        /// </summary>
        internal void RestoreTreeState(Dictionary<string, TreeNodeState> treeState, ProjectItemNode node, bool checkExpandOnly)
        {
            // loop all tree nodes leading down from here
            foreach (ProjectItemNode childNode in node.ProjectNode.NodeCache.Values)
            {
                // Walks the whole project cache and keeps only the nodes Functions.IsUnderNode
                // places under node.
                if (Functions.IsUnderNode(node, childNode.LocalPath))
                {
                    // if node can be found and matched in node list
                    if (treeState.ContainsKey(childNode.LocalPath.ToLower()))
                    {
                        // set new node status to that of saved node
                        TreeNodeState savedNodeState = treeState[childNode.LocalPath.ToLower()];

                        // Expansion is restored before the check state, and both are restored in
                        // the expand-only mode too.
                        if (savedNodeState.Expanded)
                            childNode.Expand();

                        if (savedNodeState.Checked)
                            SolutionControl.SolutionTree.SetNodeCheckState(childNode, CheckState.Checked);

                        // Expand-only mode is used after making remote items visible, when remote
                        // flags and selection must not be overwritten by the snapshot.
                        if (checkExpandOnly)
                            continue;

                        // Visibility is always copied back. Verified is copied only when it was
                        // true, so a saved false does not undo a fresh verification.
                        childNode.RemoteItem.Visible = savedNodeState.RemoteItem.Visible;

                        if (savedNodeState.RemoteItem.Verified)
                            childNode.RemoteItem.Verified = savedNodeState.RemoteItem.Verified;

                        // An empty saved remote path keeps the node's current one.
                        if (!String.IsNullOrEmpty(savedNodeState.RemoteItem.RemotePath))
                            childNode.RemoteItem.RemotePath = savedNodeState.RemoteItem.RemotePath;

                        if (savedNodeState.Selected)
                            SolutionControl.SolutionTree.SetNodeSelected(childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshots check, expand and selection state and a RemoteItem clone for every cached node
        /// under node, running on the UI thread. list.Add throws on a duplicate key, so callers
        /// pass a freshly created dictionary.
        /// </summary>
        internal void PreserveTreeState(Dictionary<string, TreeNodeState> list, ProjectItemNode node)
        {
            // dictionary is the object instanced for the project
            SolutionControl.Invoke(new MethodInvoker(
                                       delegate
                                           {
                                               foreach (ProjectItemNode childNode in NodeCache.Values)
                                               {
                                                   if (Functions.IsUnderNode(node, childNode.LocalPath.ToLower()))
                                                   {
                                                       TreeNodeState nodeState = new TreeNodeState();
                                                       // A node counts as checked when its state image
                                                       // equals the tree's checked checkbox index; partial
                                                       // states are saved as unchecked.
                                                       nodeState.Checked =
                                                           childNode.StateImageIndex == SolutionControl.SolutionTree.StateCheckBoxChecked;
                                                       nodeState.Expanded = childNode.IsExpanded;
                                                       nodeState.Selected = SolutionControl.SolutionTree.SelectedNodes.Contains(childNode);
                                                       nodeState.RemoteItem = childNode.RemoteItem.Clone();

                                                       list.Add(childNode.LocalPath.ToLower(), nodeState);
                                                   }
                                               }
                                           }));
        }

        #endregion

        #region node binding

        // linear/hierarchy
        private ProjectItemNode AddItemNode(ProjectItemNode parent, ProjectItemNode tn, RemoteItem ri)
        {
            // even though a node could be created in a thread, it's indexOf
            // can't be accessed until xthread invoke is called
            // the node must set certain info (LocalPath, RemotePath, etc..) before this function
            // is called.
            tn.ProjectNode = this;
            // A new child inherits its parent's remote-view visibility. Then its RemoteItem is
            // synced to the node's paths and type, unless a supplied RemoteItem replaces it below.
            tn.RemoteItem.Visible = parent.RemoteItem.Visible;
            tn.RemoteItem.RemotePath = tn.RemotePath;
            tn.RemoteItem.LocalPath = tn.LocalPath;
            tn.RemoteItem.ItemType = tn.ItemType == ProjectItemType.File ? FtpItemType.File : FtpItemType.Directory;

            // A supplied RemoteItem replaces the synced one whole, so its own paths and status are
            // kept.
            if (ri != null)
                tn.RemoteItem = ri;


            // Remote-only nodes are placed in the tree only while the remote view is visible.
            // Otherwise they go into the cache alone, and RestoreRemoteOnlyNodeIntoTree can place
            // them later.
            if (tn.RemoteItem.ItemStatus != ItemStatus.ExistsRemotelyNotLocally || tn.RemoteItem.Visible)
            {
                SolutionControl.Invoke(new MethodInvoker(
                                           delegate()
                                               {
                                                   TreeNode twinParent = null;
                                                   // Only files can be grouped under a twin; for
                                                   // example a code-behind file goes under the page it
                                                   // belongs to. Folders always go under their real
                                                   // parent.
                                                   if (tn.ItemType == ProjectItemType.File)
                                                   {
                                                       twinParent = GetTwinParent(new System.IO.FileInfo(tn.LocalPath));
                                                   }

                                                   if (twinParent != null)
                                                   {
                                                       // A file grouped under a twin is appended rather
                                                       // than placed in sorted order.
                                                       twinParent.Nodes.Add(tn);
                                                   }
                                                   else
                                                   {
                                                       // maintain alphabetical order
                                                       int insertIdx = Functions.GetNodeOrderIndex(parent, tn);
                                                       // Sorted insertion keeps siblings in the order
                                                       // Functions.GetNodeOrderIndex defines.
                                                       parent.Nodes.Insert(insertIdx, tn);
                                                   }
                                               }));
            }

            // The node is cached after it is placed. If the path is already cached, the earlier
            // entry is kept and this node is not stored.
            if (!nodeCache.ContainsKey(tn.LocalPath.ToLower()))
            {
                nodeCache.Add(tn.LocalPath.ToLower(), tn);
            }

            return tn;
        }

        // linear/hierarchy
        private ProjectItemNode AddItemNode(ProjectItemNode parent, string path, ProjectItemType type, RemoteItem ri)
        {
            // Builds a node for a file or folder on disk and hands it to the overload above. A
            // type other than File or Directory leaves the info object, text and icon unset.
            ProjectItemNode tn = new ProjectItemNode();
            tn.LocalPath = path;
            tn.ProjectNode = this;
            if (type == ProjectItemType.File)
            {
                FileInfo finfo = new FileInfo(path);
                tn.FileInfo = finfo;
                tn.ItemType = ProjectItemType.File;
                tn.Text = finfo.Name;
                // File icons are looked up by path. Folder icons use the overload with the
                // directory flag.
                tn.ImageIndex = this.SolutionControl.GetIconIndex(path);
            }
            if (type == ProjectItemType.Directory)
            {
                DirectoryInfo dinfo = new DirectoryInfo(path);
                tn.DirectoryInfo = dinfo;
                tn.ItemType = ProjectItemType.Directory;
                tn.Text = dinfo.Name;
                tn.ImageIndex = this.SolutionControl.GetIconIndex(dinfo.FullName, true);
            }

            // The same icon is used whether or not the node is selected.
            tn.SelectedImageIndex = tn.ImageIndex;

            return AddItemNode(parent, tn, ri);
        }

        #endregion

        #region remote nodes

        /// <summary>
        /// Inserts or replaces the entry under the lowercased local path, so a later RemoteItem for
        /// the same path wins.
        /// </summary>
        private void AddToRemoteItems(RemoteItem ri)
        {
            if (remoteNodes.ContainsKey(ri.LocalPath.ToLower()))
                remoteNodes[ri.LocalPath.ToLower()] = ri;
            else
                remoteNodes.Add(ri.LocalPath.ToLower(), ri);
        }

        /// <summary>
        /// Drops a node from both caches and the tree. Removing a missing key from a Dictionary
        /// just returns false, so nodes that were never in remoteNodes are fine.
        /// </summary>
        private void RemoveRemoteOnlyItemNode(ProjectItemNode n)
        {
            try
            {
                nodeCache.Remove(n.LocalPath.ToLower());
                remoteNodes.Remove(n.LocalPath.ToLower());
                // Only the tree removal needs the UI thread. The dictionaries are updated on the
                // calling thread.
                SolutionControl.Invoke(new MethodInvoker(delegate
                {
                    SolutionControl.SolutionTree.RemoveNode(n);
                }));
            }
            catch (Exception ex)
            {
                Functions.TraceError("Removing remote only node", ex, true);
            }
        }


        #endregion

        #region node metadata lookups

        /// <summary>
        /// True only for a File whose file exists or a Directory whose folder exists. Project-type
        /// nodes always give false.
        /// </summary>
        private bool ItemExists(ProjectItemNode n)
        {
            return ((n.ItemType == ProjectItemType.File && File.Exists(n.LocalPath) ||
                     (n.ItemType == ProjectItemType.Directory && Directory.Exists(n.LocalPath))));
        }


        #endregion

        #region project synchronization

        /// <summary>
        /// Builds internalFilters, loads the folder tree and the EnvDTE item map, then, when a
        /// config exists and change tracking is on, arms a two-second timer that starts the
        /// watcher.
        /// </summary>
        private void Initialize()
        {
            this.internalFilters = new ArrayList();
            // Patterns are matched against the whole lowercased path. A "*" matches any run of
            // characters, so "*\obj\*" matches "c:\site\obj\debug\a.dll" and "*.cs" matches
            // "c:\site\a.cs".
            this.internalFilters.Add("*.deploy");
            this.internalFilters.Add("*\\deploy.config");
            this.WebProjectType = Functions.GetWebProjectType(this.Project);

            // Only WebApplication projects exclude sources, project files and the obj and
            // properties folders. Other project types upload them unless deploy.config ignores
            // them.
            if (this.WebProjectType == WebProjectType.WebApplication)
            {
                this.internalFilters.Add("*.cs");
                this.internalFilters.Add("*.vb");

                this.internalFilters.Add("*.csproj");
                this.internalFilters.Add("*.csproj.user");
                this.internalFilters.Add("*.vbproj");
                this.internalFilters.Add("*.vbproj.user");
                this.internalFilters.Add("*\\obj\\*");
                this.internalFilters.Add("*\\properties\\*");
            }
            // Loading runs before CacheProjectItems, because the item map only keeps paths that
            // are already in nodeCache.
            LoadProjectFiles();
            CacheProjectItems();
            if (this.deployConfig != null && Stons.Settings.TrackChangedItems && !isInitialized)
            {
                // this is to allow for all nodes to be properly loaded without
                // being interrupted by the file watcher.  tried using xthread invoke
                // and a boolean for load completed, but it still queues the call
                // for later after the thread is opened, which causes a problem.
                Timer timer = new System.Timers.Timer();
                // 2000 ms is the delay between finishing the load and starting the watcher.
                timer.Interval = 2000;
                timer.Elapsed += timer_Elapsed;
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so
                // StartFileSystemWatcher runs off the UI thread.
                timer.Start();
            }
            isInitialized = true;
        }

        /// <summary>
        /// Disposing the timer on its first tick stops further ticks, so the watcher is started
        /// once per Initialize.
        /// </summary>
        void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Timer t = (Timer)sender;
            t.Dispose();
            
            StartFileSystemWatcher();
        }

        /// <summary>
        /// Replaces any running watcher, so only one watches this project at a time. Does nothing
        /// without a config. Watches LocalMonitorPath and its subfolders for last-write changes.
        /// </summary>
        public void StartFileSystemWatcher()
        {
            DisposeFileSystemWatcher();

            if (deployConfig == null)
                return;

            fileSystemWatcher = new FileSystemWatcher();
            fileSystemWatcher.IncludeSubdirectories = true;
            // LocalMonitorPath must be an existing folder; assigning a missing one throws, which
            // reaches the caller.
            fileSystemWatcher.Path = this.DeployConfig.LocalMonitorPath;
            fileSystemWatcher.CallbackThreshold = 500;
            fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileSystemWatcher.ReallyChanged += fsw_ReallyChanged;
            this.fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Checks the cached node for a changed file, with child auto-checking off so that one
        /// changed file does not check its siblings through a folder. Paths not in the cache are
        /// ignored; RefreshNodes picks up new files.
        /// </summary>
        protected void fsw_ReallyChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Keys are lowercased paths, so the event path is lowercased before the lookup.
                if (!NodeCache.ContainsKey(e.FullPath.ToLower()))
                    return;

                TreeNode node = NodeCache[e.FullPath.ToLower()];
                // AutoCheckChildren is switched off only around this one update and switched back
                // on right after it.
                SolutionControl.SolutionTree.AutoCheckChildren = false;
                this.SolutionControl.UpdateNodeChecked(node, true);
                SolutionControl.SolutionTree.AutoCheckChildren = true;
            }
            catch (Exception ex)
            {
                Functions.TraceError("File detection", ex, true);
            }
        }

        #endregion

        /// <summary>
        /// Treats everything as uploaded now, clears all checks from the root down, and reports
        /// that in the status area.
        /// </summary>
        internal void ResetLocalTimeStamp()
        {
            ResetLocalTimes();
            SolutionControl.SolutionTree.SetNodeCheckState(this.Root, CheckState.Unchecked);
            SolutionControl.ToggleStatusRegion(true, false, false, true, false);
            SolutionControl.UpdateStatus("Local upload time stamps have been reset");
        }

        /// <summary>
        /// True when the path is an existing file or folder; used for cached paths whose node type
        /// is not needed.
        /// </summary>
        private bool ItemExists(string p)
        {
            return File.Exists(p) || Directory.Exists(p);
        }

        #region checked files

        // for uploads
        public List<string> GetCheckedFiles()
        {
            // Collects the full paths of every checked node below the root, parents before their
            // children; the root itself is not included. Used as the upload list by
            // UploadCheckedItems.
            List<string> tmpFiles = new List<string>();
            RecurseCheckedFiles(root, tmpFiles);
            return tmpFiles;
        }

        // for uploads
        private void RecurseCheckedFiles(ProjectItemNode node, List<string> tmpFiles)
        {
            // Every child is recursed into whatever its own state, so checked files under an
            // unchecked folder are still collected.
            foreach (ProjectItemNode childNode in node.Nodes)
            {
                if (childNode.StateImageIndex == SolutionControl.SolutionTree.StateCheckBoxChecked)
                {
                    if (childNode.ItemType == ProjectItemType.Directory ||
                        childNode.ItemType == ProjectItemType.Project)
                    {
                        // Folders and the project node contribute their folder path.
                        // EnsureAllDirectoriesExists creates them remotely, while UploadFiles
                        // sends only the file entries.
                        string path = childNode.DirectoryInfo.FullName;
                        tmpFiles.Add(path);
                    }
                    else if (childNode.ItemType == ProjectItemType.File)
                    {
                        string path = childNode.FileInfo.FullName;
                        tmpFiles.Add(path);
                    }
                }

                RecurseCheckedFiles(childNode, tmpFiles);
            }
        }

        #endregion

        #region local/remote path conversions

        /// <summary>
        /// Maps a remote path back to a path under LocalMonitorPath. Returns null without a config.
        /// </summary>
        private string GetLocalFromRemotePath(string remotePath)
        {
            if (this.deployConfig == null)
                return null;

            string localPath;
            // Paths that start with FtpRemoteInitial lose FtpRemotePathFull; all others lose
            // FtpRemotePath.
            if (remotePath.StartsWith(this.deployConfig.FtpRemoteInitial))
                localPath = Functions.TrimStart(remotePath, this.deployConfig.FtpRemotePathFull);
            else
                localPath = Functions.TrimStart(remotePath, this.deployConfig.FtpRemotePath);

            // With LocalMonitorPath "c:\site" and FtpRemotePath "/www", taking the prefix off
            // "/www/css/a.css" leaves "/css/a.css". TrimStart only strips the local separator, so
            // the join gives "c:\site\/css/a.css". That is why "\/" is folded before the other
            // slashes. The trailing separator is trimmed so the remote root "/www" maps to
            // "c:\site", the same form the nodeCache keys use.
            string sep = Path.DirectorySeparatorChar.ToString();
            localPath = this.deployConfig.LocalMonitorPath + sep + localPath.TrimStart(sep.ToCharArray());
            localPath = localPath.Replace(sep + "/", sep)
                .Replace("/", sep)
                .TrimEnd(sep.ToCharArray());

            return localPath;
        }

        /// <summary>
        /// Maps a local path under LocalMonitorPath to a "/"-separated remote path. With
        /// LocalMonitorPath "c:\site" and FtpRemotePath "/www", "c:\site\css\a.css" leaves
        /// "\css\a.css", which with includeRoot becomes "/www\css\a.css" and then "/www/css/a.css".
        /// Without includeRoot it becomes "/css/a.css".
        /// </summary>
        internal string GetRemoteFromLocalPath(string path, bool includeRoot)
        {
            // Without a config there is no mapping, and callers get null.
            if (this.deployConfig == null)
                return null;

            string relPath = Functions.TrimStart(path, this.deployConfig.LocalMonitorPath);
            string remotePath = includeRoot ? this.deployConfig.FtpRemotePath + relPath : relPath;
            // "\/" is folded first so a separator that meets a "/" becomes a single "/". The final
            // replacement collapses the "//" produced when FtpRemotePath ends with "/".
            remotePath = remotePath.Replace(@"\/", "/")
                .Replace(@"\", @"/")
                .Replace("//", "/"); 
            return remotePath;
        }

        // for tree display
        private TreeNode GetTwinParent(System.IO.FileInfo f)
        {
            // Finds the cached node a file should be grouped under, using
            // deployConfig.GroupedExtensions pairs, where Value is the grouped file's ending and
            // Key the owner's ending. For a Key of ".aspx" and a Value of ".aspx.cs",
            // "c:\site\default.aspx.cs" looks for "c:\site\default.aspx". When several pairs
            // match, the last one wins; with no cached owner the result is null.
            TreeNode twinParent = null;
            foreach (TalleZa.Library.KeyValuePair kvp in deployConfig.GroupedExtensions)
            {
                if (f.Name.ToLower().EndsWith(kvp.Value.ToString()))
                {
                    // The looked-up path is lowercased so it can be compared with cache keys.
                    string lookfor = ReplaceEndOfFile(f.FullName.ToLower(), kvp.Value.ToString().ToLower(), kvp.Key.ToString()).ToLower();

                    if (nodeCache.ContainsKey(lookfor))
                    {
                        twinParent = nodeCache[lookfor];
                    }
                }
            }
            return twinParent;
        }

        #endregion

        #region filter functions

        /// <summary>
        /// Cuts oldEnd.Length characters off the end without checking them, so the caller must
        /// already know that file ends with oldEnd: ("x.aspx.cs", ".aspx.cs", ".aspx") gives
        /// "x.aspx".
        /// </summary>
        private string ReplaceEndOfFile(string file, string oldEnd, string newEnd)
        {
            return file.Substring(0, file.Length - oldEnd.Length) + newEnd;
        }

        public bool DoIgnore(string path)
        {
            bool doIgnore = false;
            // Only an existing folder gets the trailing separator, so a deleted folder no longer
            // matches folder patterns such as "*\obj\*". Internal filters are tried first, then
            // the config's; deployConfig must not be null. Both sides are compared in lower case.
            if (Directory.Exists(path) && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;
            // The filters are written with "\", so the path is compared in that form too.
            path = path.Replace(Path.DirectorySeparatorChar, '\\');

            // Each pattern must match the whole path, so it needs a leading "*" to match at any
            // depth below the drive.
            foreach (string ignoreItem in this.internalFilters)
            {
                if (IsWildcardMatch(ignoreItem.ToLower(), path.ToLower()))
                {
                    doIgnore = true;
                    break;
                }
            }
            // The config patterns are only consulted when no internal pattern matched; the first
            // match in either list decides.
            if (!doIgnore)
            {
                foreach (string ignoreItem in deployConfig.IgnoreFilters)
                {
                    if (IsWildcardMatch(ignoreItem.ToLower(), path.ToLower()))
                    {
                        doIgnore = true;
                        break;
                    }
                }
            }
            return doIgnore;
        }

        /// <summary>
        /// Returns true if the specified path matches the
        /// specified pattern, otherwise returns false.
        /// </summary>
        /// <param name="pattern">Wildcard pattern</param>
        /// <param name="text">Text to match</param>
        private bool IsWildcardMatch(string pattern, string text)
        {
            // The pattern is escaped, then the escaped "*" and "?" are turned back into ".*" and
            // "." and the result is anchored at both ends: "*.cs" becomes "^.*\.cs$", which
            // matches "c:\a\b.cs" but not "c:\a\b.csproj". Every other character is literal, and a
            // new Regex is built on each call.
            System.Text.RegularExpressions.Regex regexPattern = new System.Text.RegularExpressions.Regex("^" +
                                                                                                          System.Text.RegularExpressions.Regex.Escape(
                                                                                                              pattern)
                                                                                                              .Replace(
                                                                                                                  @"\*", ".*")
                                                                                                              .Replace(
                                                                                                                  @"\?", ".")
                                                                                                          + "$");
            return regexPattern.IsMatch(text);
        }

        #endregion

        #region local ops

        /// <summary>
        /// Clears UploadLog and stamps every cached path with the current local time under its
        /// lowercased path relative to LocalMonitorPath, then saves the config.
        /// CompareLastModifiedLocal then finds nothing changed until files are written again.
        /// </summary>
        private void ResetLocalTimes()
        {
            this.deployConfig.UploadLog.Clear();

            foreach (KeyValuePair<string, ProjectItemNode> node in this.nodeCache)
            {
                string rel = GetRelativeProjectItemPathLocal(node.Key);
                this.deployConfig.UploadLog.Add(rel.ToLower(), DateTime.Now);
            }

            this.deployConfig.Save();
        }

        /// <summary>
        /// A leading backslash is dropped because Path.Combine would otherwise return the rooted
        /// second argument: "\css\a.css" becomes "c:\site\css\a.css", lowercased.
        /// </summary>
        private string GetAbsoluteProjectItemPathLocal(string relItemPath)
        {
            if (relItemPath.StartsWith("\\"))
                relItemPath = relItemPath.Substring(1);

            return Path.Combine(this.DeployConfig.LocalMonitorPath, relItemPath).ToLower();
        }

        /// <summary>
        /// Leaves the part after LocalMonitorPath, normally with its leading backslash. That is the
        /// form used for UploadLog keys once lowercased.
        /// </summary>
        private string GetRelativeProjectItemPathLocal(string itemPath)
        {
            return Functions.TrimStart(itemPath, this.deployConfig.LocalMonitorPath);
        }

        /// <summary>
        /// Strips FtpRemotePath to give the display form used in status messages while checking
        /// remote folders.
        /// </summary>
        private string GetRelativeProjectItemPathRemote(string itemPath)
        {
            return Functions.TrimStart(itemPath, this.DeployConfig.FtpRemotePath);
        }

        #endregion

        #region uploads

        /// <summary>
        /// Validates the config and opens a client into SolutionControl.Ftp, returning whether that
        /// worked. Invalid settings and failed connections are reported to the user in a message
        /// box. With disconnect set, the new client is disconnected again, so the call only tests
        /// the settings.
        /// </summary>
        private bool CheckFtpSettings(bool disconnect)
        {
            if (this.deployConfig == null)
                return false;

            bool connected = false;
            if (!Functions.IsFTPValid(this.deployConfig))
            {
                MessageBox.Show("Your deploy.config file contains some invalid settings.", "Invalid Settings",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                connected = false;
            }
            else
            {
                try
                {
                    // The client is stored on SolutionControl and shared by every FTP operation in
                    // this class. Callers disconnect it when they finish.
                    this.SolutionControl.Ftp = Functions.GetFtpClient(this.deployConfig);
                    if (this.SolutionControl.Ftp == null)
                    {
                        connected = false;
                    }
                    else
                    {
                        if (disconnect)
                            this.SolutionControl.DisconnectFtpClient();

                        connected = true;
                    }

                }
                catch (System.Threading.ThreadAbortException)
                {
                    connected = false;
                }
                catch (Exception ex)
                {
                    connected = false;
                    Functions.TraceError("Checking ftp settings", ex, false);
                }

                // Reached for a null client, an exception and an aborted thread alike, so each of
                // them shows the connection error.
                if (!connected)
                {
                    MessageBox.Show("Dispatch is unable to connect to " + deployConfig.FtpServer, "FTP Connection Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return connected;
        }

        /// <summary>
        /// Always drops the current client first, then opens a fresh one and returns whether it was
        /// created. Errors from the connect are shown in a message box.
        /// </summary>
        private bool SetFtpClient()
        {
            this.SolutionControl.DisconnectFtpClient();

            if (this.deployConfig == null)
            {
                MessageBox.Show("No deployment config found");
                return false;
            }

            try
            {
                this.SolutionControl.Ftp = Functions.GetFtpClient(this.deployConfig);

                return (this.SolutionControl.Ftp != null);
            }
            catch (System.Threading.ThreadAbortException)
            {
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Unable to Connect", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;
        }

        /// <summary>
        /// Returns the folder part of a "/"-separated remote path without its trailing slash.
        /// "/www/css/a.css" becomes "/www/css", "a.css" with no slash becomes "", and "/a.css"
        /// keeps "/" because a single-character result is not trimmed.
        /// </summary>
        private string GetRemoteDirectory(string remotePath)
        {
            string[] remotePathSplit = remotePath.Split("/".ToCharArray());
            string remoteDir = "";
            if (remotePathSplit.Length > 1)
            {
                remoteDir = Functions.TrimEnd(remotePath, Path.GetFileName(remotePath));
            }
            remoteDir = remoteDir.EndsWith("/") && remoteDir.Length > 1 ? remoteDir.Substring(0, remoteDir.Length - 1) : remoteDir;
            remoteDir = remoteDir.Replace("//", "/");
            return remoteDir;
        }

        /// <summary>
        /// Uploads the files and folders of the given nodes
        /// </summary>
        public int UploadFromList(List<ProjectItemNode> nodes)
        {
            // Builds the same kind of path list as GetCheckedFiles, but only for the given nodes
            // and without descending into their children.
            List<string> tmpFiles = new List<string>();
            foreach (ProjectItemNode node in nodes)
            {
                if (node.ItemType == ProjectItemType.Directory || node.ItemType == ProjectItemType.Project)
                {
                    string path = node.DirectoryInfo.FullName;
                    tmpFiles.Add(path);
                }
                else if (node.ItemType == ProjectItemType.File)
                {
                    string path = node.FileInfo.FullName;
                    tmpFiles.Add(path);
                }
            }
            return EnsureFTPAndUpload(tmpFiles);
        }

        /// <summary>
        /// Connects and uploads the list, showing progress in the status bar. It returns 0 for an
        /// empty list or when connecting fails, 100 when UploadFiles reports success, and 3 when it
        /// reports failure or an exception is thrown. The client is disconnected on every path.
        /// </summary>
        public int EnsureFTPAndUpload(List<string> list)
        {
            try
            {
                int result = 0;

                if (list.Count == 0)
                {
                    SolutionControl.Invoke(new MethodInvoker(
                                               delegate() { this.solutionControl.StatusBar.Visible = false; }));
                    return 0;
                }
                SolutionControl.Invoke(new MethodInvoker(
                                           delegate()
                                               {
                                                   this.solutionControl.StatusBar.Visible = true;
                                                   // A marquee bar is shown while connecting;
                                                   // UploadFiles switches it to blocks once the file
                                                   // count is known.
                                                   this.solutionControl.ProgressBar.Style = ProgressBarStyle.Marquee;
                                               }));

                this.solutionControl.UpdateStatus("Verifying ftp settings...", -1);

                Functions.TraceLine("");
                // CheckFtpSettings shows its own message box, so this branch only updates the
                // status text and the trace.
                if (!CheckFtpSettings(false))
                {
                    this.solutionControl.UpdateStatus("Unable to connect to server");
                    Functions.TraceLine("Unable to connect to server");
                }
                else
                {
                    this.solutionControl.UpdateStatus("Connecting to server...", -1);

                    result = UploadFiles(list) ? 100 : 3;
                }

                SolutionControl.Invoke(new MethodInvoker(delegate() { this.solutionControl.StatusBar.Visible = false; }));

                return result;
            }
            catch (Exception ex)
            {
                Functions.TraceError("Ensuring and uploading", ex, true);
            }
            finally
            {
                // The finally also runs after the empty-list return, so the client is disconnected
                // even when nothing was uploaded.
                this.solutionControl.DisconnectFtpClient();
            }
            // Reached only after an exception, which is traced and reported as 3.
            return 3;
        }

        public int UploadCheckedItems()
        {
            // Uploads exactly what is checked in the tree, folders included.
            return EnsureFTPAndUpload(GetCheckedFiles());
        }

        /// <summary>
        /// A replacement applies only when its FilePattern, resolved against LocalMonitorPath,
        /// names this exact file, ignoring case. No wildcard matching is done here.
        /// </summary>
        private List<StringReplacement> GetReplacements(string path)
        {
            List<StringReplacement> replacements = new List<StringReplacement>();
            foreach (StringReplacement replacement in deployConfig.StringReplacements)
            {
                if (Functions.AbsoluteProjectItemPath(replacement.FilePattern, deployConfig.LocalMonitorPath).ToLower() == path.ToLower())
                {
                    replacements.Add(replacement);
                }
            }
            return replacements;
        }

        #endregion

        #region locally modified detection

        /// <summary>
        /// Checks every local file under baseNode that has no UploadLog entry, was written after
        /// its logged time, or is missing from disk. It first clears all checks from the root, then
        /// expands every checked node. Auto-checking of children is off for the whole pass and
        /// switched back on in the finally.
        /// </summary>
        internal void CompareLastModifiedLocal(ProjectItemNode baseNode)
        {
            try
            {
                if (this.deployConfig == null)
                    return;

                Functions.TraceLine();
                Functions.TraceLine("Comparing last modified date against last upload log");
                // Unchecking the root first clears the marks from any earlier comparison before
                // new ones are set.
                SolutionControl.Invoke(new MethodInvoker(delegate { this.Root.Checked = false;
                SolutionControl.SolutionTree.AutoCheckChildren = false; }));

                ArrayList nodesToCheck = new ArrayList();
                // go down all tree nodes
                SortedDictionary<string, ProjectItemNode> subNodes = GetSubNodes(baseNode);

                // idx counts every node, folders included, to match the progress maximum, but the
                // status line is only updated for files.
                int idx = 0;
                SolutionControl.Invoke(new MethodInvoker(delegate()
                {
                    this.solutionControl.StatusBar.Visible = true;
                    this.solutionControl.ProgressBar.Maximum = subNodes.Count;
                    SolutionControl.SolutionTree.AutoCheckChildren = false;}));
                foreach (KeyValuePair<string, ProjectItemNode> kvp in subNodes)
                {
                    idx++;
                    string nodePath = kvp.Key;
                    // Keys are full paths in their original case, as GetSubNodesRecurse stored
                    // them.
                    FileInfo file = new FileInfo(nodePath);
                    ProjectItemNode node = kvp.Value;

                    if (node.ItemType == ProjectItemType.File)
                    {
                        SolutionControl.UpdateStatus(Path.GetFileName(file.FullName), idx);
                        // The relative path is lowercased to match UploadLog keys written by
                        // LogFileUpload and ResetLocalTimes.
                        string rel = GetRelativeProjectItemPathLocal(nodePath);
                        string compareStr = string.Format("Comparing write times for {0}...", file.FullName);

                        if (deployConfig.UploadLog.ContainsKey(rel.ToLower()))
                        {
                            DateTime prevTime = deployConfig.UploadLog[rel.ToLower()];
                            // A write time equal to or earlier than the logged upload means no
                            // upload is needed, but only when the file still exists.
                            if (file.LastWriteTime <= prevTime && file.Exists)
                                compareStr += "no update needed";
                            else
                            {
                                nodesToCheck.Add(node);
                                compareStr += "needs update";
                            }
                        }
                        else
                        {
                            compareStr += "new";
                            nodesToCheck.Add(node);
                        }

                        Functions.TraceLine(compareStr);
                    }
                }

                SolutionControl.Invoke(new MethodInvoker(
                                           delegate()
                                               {
                                                   SolutionControl.SolutionTree.BeginUpdate();
                                               }));
                // Checks are applied in one batch inside BeginUpdate/EndUpdate so the tree redraws
                // once.
                foreach (TreeNode node in nodesToCheck)
                {
                    SolutionControl.UpdateNodeChecked(node, true);
                }

                // Every checked node in the project is expanded, including nodes outside baseNode
                // that were checked by other means.
                foreach (TreeNode node in nodeCache.Values)
                {
                    if (node.StateImageIndex == SolutionControl.SolutionTree.StateCheckBoxChecked)
                    {
                        SolutionControl.Invoke(new MethodInvoker(
                                                   delegate { node.Expand(); }));
                    }
                }

                SolutionControl.Invoke(new MethodInvoker(
                                           delegate()
                                               {
                                                   SolutionControl.SolutionTree.EndUpdate();
                                                   this.solutionControl.StatusBar.Visible = false;
                                               }));

                Functions.TraceLine("Compare local complete");
            }
            catch (Exception ex)
            {
                Functions.TraceError("Compare last modified local", ex, false);
            }
            finally
            {
                // Runs even after an early exception, so auto-checking is never left off by this
                // method.
                SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.SolutionTree.AutoCheckChildren = true; } ));
            }
        }

        /// <summary>
        /// Unchecks every folder that has no child existing locally, including empty folders, so
        /// that folders with nothing to send do not stay checked. Recurses through the whole
        /// subtree; the project node itself is not tested.
        /// </summary>
        private void EnsureNoEmptyDirectoriesChecked(ProjectItemNode node)
        {
            if (node.ItemType == ProjectItemType.Directory)
            {
                bool localItemFound = false;
                foreach (ProjectItemNode subNode in node.Nodes)
                {
                    if (subNode.RemoteItem.ItemStatus != ItemStatus.ExistsRemotelyNotLocally)
                    {
                        localItemFound = true;
                        break;
                    }
                }
                if (!localItemFound)
                {
                    SolutionControl.UpdateNodeChecked(node, false);
                }
            }

            foreach (ProjectItemNode subNode in node.Nodes)
            {
                EnsureNoEmptyDirectoriesChecked(subNode);
            }
        }

        #endregion

        /// <summary>
        /// Returns baseNode and all of its local descendants keyed by full path; remote-only nodes
        /// and everything under them are left out.
        /// </summary>
        private SortedDictionary<string, ProjectItemNode> GetSubNodes(ProjectItemNode baseNode)
        {
            SortedDictionary<string, ProjectItemNode> dict = new SortedDictionary<string, ProjectItemNode>();
            GetSubNodesRecurse(dict, baseNode);
            return dict;
        }

        private void GetSubNodesRecurse(SortedDictionary<string, ProjectItemNode> col, ProjectItemNode node)
        {
            // A remote-only node is skipped together with its whole subtree.
            if (node.RemoteItem != null && node.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
                return;

            string path = null;
            if (node.ItemType == ProjectItemType.File)
            {
                path = node.FileInfo.FullName;
            }
            else
            {
                // Folders and the project node are keyed by DirectoryInfo.FullName, files by
                // FileInfo.FullName.
                path = node.DirectoryInfo.FullName;
            }
            // Add throws on a duplicate key, which the caller's catch turns into a traced failure.
            col.Add(path, node);

            foreach (ProjectItemNode innerNode in node.Nodes)
            {
                GetSubNodesRecurse(col,innerNode);
            }
        }

        #region remote modified detection

        /// <summary>
        /// Compares local files under baseNode with the server's write times and checks every local
        /// file that is not known to be up to date. Returns true without a config and false when
        /// connecting or scanning fails. The client is disconnected and auto-checking restored in
        /// the finally.
        /// </summary>
        internal bool CompareLastModifiedRemote(ProjectItemNode baseNode)
        {
            try
            {
                if (this.deployConfig == null)
                {
                    return true;
                }

                Functions.TraceLine();
                Functions.TraceLine("Comparing last modified date against remote file system");

                ArrayList nodesToUncheck = new ArrayList();

                this.solutionControl.UpdateStatus("Verifying ftp settings...");
                // Auto-checking is switched off before the connection check, and the finally
                // switches it back on even after the early return.
                SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.SolutionTree.AutoCheckChildren = false; } ));
                if (!CheckFtpSettings(false))
                {
                    this.solutionControl.UpdateStatus("Unable to connect to server");
                    Functions.TraceLine("Unable to connect to server");
                    return false;
                }
                this.solutionControl.UpdateStatus("Connecting to server...");

                
                ArrayList checkedFiles = new ArrayList();
                
                // nodesToUncheck ends up holding the nodes the scan found up to date or
                // remote-only, and the loop below checks every other local file under baseNode.
                string p = GetRemoteFromLocalPath(baseNode.LocalPath, true);
                // The scan starts at baseNode's remote path including FtpRemotePath and fills
                // nodesToUncheck with up-to-date and remote-only nodes.
                CheckModifiedFilesRecursiveRemote(p, checkedFiles, nodesToUncheck);

                SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.SolutionTree.BeginUpdate(); } ));

                // Candidates are matched by lowercased path prefix against baseNode's local path.
                foreach (ProjectItemNode node in NodeCache.Values)
                {
                    // check all local files which haven't been found as up to date
                    if (!nodesToUncheck.Contains(node) && node.ItemType == ProjectItemType.File &&
                        node.LocalPath.ToLower().StartsWith(baseNode.LocalPath.ToLower()) &&
                        node.RemoteItem.ItemStatus != ItemStatus.ExistsRemotelyNotLocally)
                    {
                        SolutionControl.Invoke(new MethodInvoker(
                                               delegate
                                                   {
                                                       SolutionControl.SolutionTree.SetNodeCheckState(node,
                                                                                                      CheckState.Checked);
                                                       node.Expand();
                                                   }));
                    }
                }

                SolutionControl.Invoke(new MethodInvoker(delegate () { SolutionControl.SolutionTree.EndUpdate();  }));
                // The tree update is closed before returning. If an exception occurs after
                // BeginUpdate, the catch returns false without the matching EndUpdate call.
                return true;
            }
            catch (Exception ex)
            {
                Functions.TraceLine(string.Format("Compare Remote Files for {0} failed. - {1}", this.Project.Name, ex.Message));
                return false;
            }
            finally
            {
                this.solutionControl.DisconnectFtpClient();
                Functions.TraceLine("Compare remote complete");
                SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.SolutionTree.AutoCheckChildren = true; } ));
            }
        }


        /// <summary>
        /// Lists one remote folder and compares each entry with its cached local node. A missing
        /// remote folder is logged and treated as empty; any other FtpException propagates to
        /// CompareLastModifiedRemote. Subfolders are recursed into only when they are cached and
        /// exist locally.
        /// </summary>
        private void CheckModifiedFilesRecursiveRemote(string remoteRelPath, ArrayList checkedFiles, ArrayList nodesToUncheck)
        {
            FtpItemInfoList items = null;
            try
            {
                string rel = GetRelativeProjectItemPathRemote(remoteRelPath);
                this.solutionControl.UpdateStatus("Checking... " + rel);

                string fullPathToFtpFolder = this.deployConfig.FullifyPath(remoteRelPath);
                items = this.solutionControl.Ftp.GetFolderContents(fullPathToFtpFolder);
            }
            catch (FtpException ex)
            {
                // The missing-folder case is recognised by a case-insensitive search of the
                // exception text.
                if (ex.Message.ToLower().IndexOf("cannot find the file specified") > -1)
                {
                    Functions.TraceLine("Couldn't find FTP path: " + remoteRelPath);
                    return;
                }
                throw;
            }

            foreach (FtpItemInfo item in items)
            {
                if (!Functions.IsDotted(item.Name))
                {
                    string p = item.Name;
                    // Entry names are joined to the folder path unless that path is blank.
                    if (!Strings.IsBlank(remoteRelPath))
                        p = remoteRelPath + "/" + p;

                    DateTime remoteModificationTime = item.DateTime;

                    // With remoteRelPath "/www/css", entry "a.css" and FtpRemotePath "/www", p
                    // becomes "/www/css/a.css", then "/css/a.css", "\css\a.css", "css\a.css", and
                    // finally "c:\site\css\a.css" under LocalMonitorPath.
                    if(!string.IsNullOrEmpty(this.deployConfig.FtpRemotePath))
                    {
                        p = Functions.TrimStart(p, this.deployConfig.FtpRemotePath);
                    }
                    p = p.Replace('/', Path.DirectorySeparatorChar);
                    if(p.StartsWith(Path.DirectorySeparatorChar.ToString()))
                        p = p.Substring(1);

                    string absFile = Path.Combine(this.DeployConfig.LocalMonitorPath, p);

                    if (!string.IsNullOrEmpty(this.deployConfig.FtpRemotePath))
                    {
                        string prepath = Functions.TrimStart(p, this.deployConfig.FtpRemotePath).Replace('/', Path.DirectorySeparatorChar);
                        if (prepath.StartsWith(Path.DirectorySeparatorChar.ToString())) prepath = prepath.Substring(1);
                        absFile = Path.Combine(this.DeployConfig.LocalMonitorPath, prepath);
                    }

                    // Every listed entry is recorded by lowercased local path, whether or not it
                    // is cached.
                    checkedFiles.Add(absFile.ToLower());

                    if (nodeCache.ContainsKey(absFile.ToLower()))
                    {
                        ProjectItemNode node = nodeCache[absFile.ToLower()];

                        // Remote-only nodes are marked so the later pass does not check them; they
                        // have nothing to upload.
                        if (node.RemoteItem != null && node.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
                            nodesToUncheck.Add(node);

                        if (item.Type == FtpItemType.File)
                        {
                            FileInfo finfo = new FileInfo(absFile);
                            // A file that exists remotely but not locally is neither checked nor
                            // compared.
                            if (!finfo.Exists)
                                continue;


                            string fullRemote = GetRemoteFromLocalPath(finfo.FullName, false);
                            string remoteStr = Functions.StripInitialFtpPrint(this.deployConfig, fullRemote);
                            string compareStr = string.Format("Comparing write time against {0}...", remoteStr);
                            // Only a remote time strictly earlier than the local write time needs
                            // an upload, so equal times count as up to date. Both times are used
                            // exactly as reported, with no time-zone adjustment.
                            if (remoteModificationTime < finfo.LastWriteTime)
                            {
                                compareStr += "needs update";
                            }
                            else
                            {
                                nodesToUncheck.Add(node);
                                compareStr += "no update needed";
                            }

                            Functions.TraceLine(compareStr);
                        }
                        else
                        {
                            DirectoryInfo checkDirInfo = new DirectoryInfo(absFile);
                            if (checkDirInfo.Exists)
                            {
                                // The recursion continues with p, the local-relative path built
                                // above, instead of the remote path.
                                CheckModifiedFilesRecursiveRemote(p, checkedFiles, nodesToUncheck);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Creates every remote folder the upload list needs, folder by folder from the remote
        /// root, before any file is sent. It returns false at once if a folder cannot be ensured.
        /// Errors for one directory are traced and make the result false, but the other directories
        /// are still tried.
        /// </summary>
        private bool EnsureAllDirectoriesExists(List<string> files)
        {
            bool success = true;
            this.solutionControl.UpdateStatus("Ensuring remote directory structure...");
            Functions.TraceLine("Ensuring directory structure");
            // Local folders already ensured during this call. For these the walk only changes into
            // the remote folder instead of checking it again.
            ArrayList checkedDirectories = new ArrayList();
            List<string> fileDirs = ExtractDirectories(files);
            try
            {
                foreach (string file in fileDirs)
                {
                    try
                    {
                        // ex starts non-null so the loop runs at least once. The loop keeps trying
                        // for as long as each attempt ends in a connection error that a reconnect
                        // does not clear.
                        Exception ex = new Exception();
                        string workDir = null;

                        while (workDir == null && ex != null)
                        {
                            try
                            {
                                // be sure not to throw an error caused by improper paths, which is caused by ftpclient not being instantiated yet
                                workDir = this.solutionControl.Ftp.GetCurrentFolder();
                                // Each directory is walked from FtpRemotePathFull, because the
                                // segment loop below changes folders relative to where it is.
                                this.solutionControl.Ftp.ChangeCurrentFolder(this.deployConfig.FtpRemotePathFull);
                                ex = null;
                            }
                            catch (Exception ex1)
                            {
                                if (Functions.IsFtpConnectionError(ex1))
                                {
                                    ex = ex1;

                                    if (AutoEnsureConnect())
                                    {
                                        workDir = this.solutionControl.Ftp.GetCurrentFolder();
                                        this.solutionControl.Ftp.ChangeCurrentFolder(this.deployConfig.FtpRemotePathFull);
                                        ex = null;
                                    }
                                }
                                else
                                {
                                    // Errors that are not connection errors skip this directory
                                    // through the per-directory catch.
                                    throw ex1;
                                }
                            }
                        }

                        
                        
                        // For "c:\site\css\img" with FtpRemotePath "/www", the result is
                        // "/www/css/img", trimmed to "/css/img" and split into "", "css" and
                        // "img"; the empty part is skipped.
                        string relative = GetRemoteFromLocalPath(file, true);
                        relative = Functions.TrimStart(relative, this.deployConfig.FtpRemotePath);
                        string[] relativeSplitParts = relative.Split("/".ToCharArray());

                        //since we have an absolute path we have to traverse the local files down
                        string initialLocalMonitor = this.DeployConfig.LocalMonitorPath;
                        foreach (string part in relativeSplitParts)
                        {
                            if (!string.IsNullOrEmpty(part))
                            {
                                initialLocalMonitor = Path.Combine(initialLocalMonitor, part);

                                // Only segments that exist as local folders are visited, so a path
                                // that is not a local folder creates nothing remotely.
                                if (Directory.Exists(initialLocalMonitor))
                                {
                                    if (checkedDirectories.Contains(initialLocalMonitor))
                                    {
                                        this.solutionControl.Ftp.ChangeCurrentFolder(part);
                                    }
                                    else
                                    {
                                        checkedDirectories.Add(initialLocalMonitor);
                                        // On success EnsureDirectoryExists leaves the client
                                        // inside the folder, so the next segment is resolved
                                        // relative to it.
                                        success = EnsureDirectoryExists(part, initialLocalMonitor);
                                        if (!success)
                                            return false;
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Functions.TraceError("Ensuring directory " + file, ex, true);
                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Functions.TraceError("Ensuring directories", ex, true);
                success = false;
            }
            finally
            {
                Functions.TraceLine("Directory structure ensured");
            }

            return success;
        }

        /// <summary>
        /// Turns the upload list into distinct folders in first-seen order. Existing files map to
        /// their containing folder, and every other path is kept as given.
        /// </summary>
        private List<string> ExtractDirectories(List<string> files)
        {
            List<string> list = new List<string>();

            foreach (string file in files)
            {
                string finalDir = file;
                if (File.Exists(file))
                    finalDir = Path.GetDirectoryName(file);

                if (!list.Contains(finalDir))
                    list.Add(finalDir);
            }
            return list;
        }

        // assumes that the remote dir is the root
        private bool EnsureDirectoryExists(string path, string localDir)
        {
            // Changes into the remote folder and creates it when the server replies that it is
            // missing. A newly created folder's cached node is marked as existing on both sides,
            // verified and recorded in remoteNodes. Any other FtpException from the folder change
            // is not rethrown. Returns false when creation fails or anything else throws.
            try
            {
                localDir = localDir.ToLower();

                try
                {
                    this.solutionControl.Ftp.ChangeCurrentFolder(path);
                }
                catch (FtpException fex)
                {
                    if (Functions.ValidateFtpMessage(fex.Message, FtpMessage.ItemMissing))
                    {
                        try
                        {
                            Functions.TraceLine("Directory {0} does not exist - creating...", path);
                            this.solutionControl.Ftp.CreateFolder(path);
                            Functions.Trace("complete");
                            // The cache lookup throws when the folder has no node, which falls
                            // into the catch below and fails this folder.
                            ProjectItemNode newNode = NodeCache[localDir.ToLower()];
                            if (newNode != null && newNode.RemoteItem != null)
                            {
                                newNode.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyAndRemotely;
                                newNode.RemoteItem.Verified = true;
                                AddToRemoteItems(newNode.RemoteItem);
                            }
                            // After creation the client enters the new folder, so the caller's
                            // segment walk can continue from it.
                            this.solutionControl.Ftp.ChangeCurrentFolder(path);
                        }
                        catch (Exception)
                        {
                            Functions.TraceError("creating new dir " + path, fex, true);
                            return false;
                        }
                    }
                }
                // The folder is stamped in UploadLog like an uploaded file, whether it was created
                // now or already existed.
                string relativeLocalDir = GetRelativeProjectItemPathLocal(localDir);
                if (deployConfig.UploadLog.ContainsKey(relativeLocalDir.ToLower()))
                    deployConfig.UploadLog[relativeLocalDir.ToLower()] = DateTime.Now;
                else
                    deployConfig.UploadLog.Add(relativeLocalDir.ToLower(), DateTime.Now);
            }
            catch (Exception ex)
            {
                Functions.TraceError("Ensuring dir exists " + path, ex, true);
                return false;
            }
            return true;
        }   

        #endregion

        #region file uploading

        /// <summary>
        /// Uploads a single file, applying any configured string replacements, and retries on connection errors
        /// </summary>
        /// <param name="localPath">Local file path to upload</param>
        /// <param name="tryCount">Number of attempts already made</param>
        /// <returns>the result of the upload</returns>
        private ActionResult UploadFile(string localPath, int tryCount)
        {
            // For "c:\site\css\a.css" with FtpRemotePath "/www", remotePath is "/www/css/a.css"
            // and remoteDir is "/www/css". The file keeps its local name on the server.
            string localFile = Path.GetFileName(localPath);
            string remotePath = GetRemoteFromLocalPath(localPath, true);
            string remoteDir = GetRemoteDirectory(remotePath); 

            string msg = String.Format("Uploading {0} to {1}...", localPath, remotePath);
            Functions.TraceLine(msg);

            string tmpFile = null;
            string localUploadPath = localPath;
            ActionResult actionResult = ActionResult.Failure;
            // Three attempts in total: calls with tryCount 0 and 1 may retry, and the call with
            // tryCount 2 gives up.
            int maxTries = 3;

            try
            {
                #region add replacements

                List<StringReplacement> replacements = GetReplacements(localPath);

                if (replacements.Count > 0)
                {
                    // Replacements are applied to a copy named after the file plus "$" (for
                    // example "a.css$"), so the local file is left unchanged. The finally deletes
                    // the copy.
                    tmpFile = localPath + "$";

                    FileInfo fileInfo = new FileInfo(localPath);
                    fileInfo.CopyTo(tmpFile, true);

                    // Only the last replacement's result decides whether the upload goes ahead.
                    bool replaceCompleted = false;
                    foreach (StringReplacement replacement in replacements)
                    {
                        replaceCompleted = Functions.ReplaceInFile(tmpFile, replacement.LookFor, replacement.ReplaceWith);
                    }

                    if (!replaceCompleted)
                    {
                        Functions.Trace("upload skipped");
                        actionResult = ActionResult.Failure;
                        return actionResult;
                    }

                    localUploadPath = tmpFile;
                }
                #endregion

                try
                {
                    // The current folder is lowercased, given "/" separators and stripped of
                    // FtpRemoteInitial so it can be compared with the lowercased remoteDir.
                    string cwdPath = this.solutionControl.Ftp.GetCurrentFolder().ToLower().Replace("\\", "/");

                    // lose the root bit

                    cwdPath = Functions.TrimStart(cwdPath, deployConfig.FtpRemoteInitial);

                    // An empty remoteDir means the file belongs in the current folder, so no
                    // folder change is made.
                    if (cwdPath != remoteDir.ToLower() && remoteDir != string.Empty)
                        this.solutionControl.Ftp.ChangeCurrentFolder(deployConfig.FullifyPath(remoteDir));

                    // When replacements were made, the "$" copy is sent under the original file
                    // name.
                    this.solutionControl.Ftp.SendFile(localUploadPath, localFile);

                    Functions.Trace("complete");
                    actionResult = ActionResult.Success;

                    string relPath = GetRelativeProjectItemPathLocal(localPath).ToLower();
                    // The UploadLog change is kept in memory only; UploadFiles saves the config in
                    // its finally.
                    LogFileUpload(relPath); 
                }
                catch (Exception ex)
                {
                    if (Functions.IsFtpConnectionError(ex))
                    {
                        // After a connection error the method waits two seconds, reconnects and
                        // calls itself with the next try count. A failed reconnect returns
                        // CatastrophicFailure, which stops the whole batch in UploadFiles.
                        if (tryCount < maxTries - 1)
                        {
                            Functions.Trace("failed, retrying (error below)");
                            Functions.TraceLine(ex.Message);

                            Thread.Sleep(2000);

                            if (AutoEnsureConnect())
                                return UploadFile(localPath, tryCount + 1);

                            return ActionResult.CatastrophicFailure;
                        }

                        // Third connection failure: actionResult is still Failure, so this file is
                        // counted as failed and the batch goes on.
                        Functions.Trace("failed, no more attempts (error below)");
                        Functions.TraceError(ex, false);
                    }
                    else
                    {
                        // When the user has aborted, CatastrophicFailure is returned so that the
                        // batch stops instead of counting one failure per remaining file.
                        if (solutionControl.ThreadAborted)
                            return ActionResult.CatastrophicFailure;

                        actionResult = ActionResult.Failure;
                        Functions.TraceError("Uploading file", ex, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (solutionControl.ThreadAborted)
                    return ActionResult.CatastrophicFailure;
                
                actionResult = ActionResult.Failure;
                Functions.TraceError("Uploading file", ex, true);

            }
            finally
            {
                // The temporary copy is removed on every exit, including the early "upload
                // skipped" return.
                if(tmpFile != null)
                    if (File.Exists(tmpFile))
                        File.Delete(tmpFile);
            }

            return actionResult;
        }

        /// <summary>
        /// Records the upload time as local DateTime.Now under the lowercased relative path;
        /// CompareLastModifiedLocal compares it with LastWriteTime.
        /// </summary>
        private void LogFileUpload(string relPath)
        {
            if (deployConfig.UploadLog.ContainsKey(relPath.ToLower()))
                deployConfig.UploadLog[relPath.ToLower()] = DateTime.Now;
            else
                deployConfig.UploadLog.Add(relPath.ToLower(), DateTime.Now);
        }

        /// <summary>
        /// Keeps an existing connected client and returns true. A client in any other state is
        /// dropped, and up to three new connections are tried with a 500 ms pause before each. Only
        /// the third thrown error is shown to the user.
        /// </summary>
        private bool AutoEnsureConnect()
        {
            try
            {
                int reconnectInterval = 500;
                int triesAllowed = 3;
                int tries = 0;

                // A client that is not Connected is treated as lost, which makes the loop below
                // open a new one.
                if (this.solutionControl.Ftp != null && this.solutionControl.Ftp.State != FtpClientState.Connected)
                    this.solutionControl.Ftp = null;

                // If GetFtpClient returns null without throwing, every try is used and the method
                // returns false without a message.
                while (this.solutionControl.Ftp == null && tries < triesAllowed)
                {
                    Functions.TraceLine(String.Format("Connection lost. Retrying connection: try {0} of {1}", tries + 1, triesAllowed));
                    Thread.Sleep(reconnectInterval);

                    tries++;
                    try
                    {
                        this.solutionControl.Ftp = Functions.GetFtpClient(this.deployConfig);
                    }
                    catch (Exception ex)
                    {
                        this.solutionControl.Ftp = null;

                        if (tries == triesAllowed)
                        {
                            Functions.TraceLine(String.Format("Unable to reconnect. {0}", ex.Message));

                            MessageBox.Show(ex.Message, "Ftp Disconnect", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }
                }

                return (this.solutionControl.Ftp != null);
            }
            catch (Exception ex)
            {
                Functions.TraceError("Ensuring connection", ex, true);
                return false;
            }

        }

        /// <summary>
        /// Ensures the remote directory structure and uploads the given files
        /// </summary>
        /// <param name="files">List of file and folder paths to upload</param>
        private bool UploadFiles(List<string> files)
        {
            // Assumes EnsureFTPAndUpload has already connected. Ensures all remote folders first,
            // then uploads the existing files in list order. A catastrophic failure counts the
            // current file and all remaining ones as failed and stops. The finally unchecks
            // emptied folders, saves the config and turns auto-checking back on.
            try
            {
                //at this point, its assumed that we've made a connection!!!!
                //initialize progressbar and other objects
                if (this.solutionControl.Ftp.State != FtpClientState.Connected)
                {
                    this.solutionControl.UpdateStatus("Unable to connect to server");
                    Functions.TraceLine("Unable to connect to server");
                    return false;
                }

                SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.SolutionTree.AutoCheckChildren = false; } ));

                // No file is sent unless the whole folder structure could be ensured.
                bool success = EnsureAllDirectoriesExists(files);

                if (!success)
                {
                    MessageBox.Show(
                        "Dispatch was unable to ensure the remote directory structure.\n\nNo files were uploaded.",
                        "Dispatch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                SolutionControl.Invoke(new MethodInvoker(
                                           delegate
                                               {
                                                   this.solutionControl.StatusBar.Visible = true;
                                                   this.solutionControl.ProgressBar.Style = ProgressBarStyle.Blocks;
                                               }));

                //initialize file values needed to calculate progress bar
                int counter = 0;
                bool result = true;
                int successCount = 0;
                // Only entries that are existing files are uploaded; folder entries were handled
                // by EnsureAllDirectoriesExists.
                List<string> existantList = new List<string>();
                foreach (string item in files)
                {
                    if (File.Exists(item))
                        existantList.Add(item);
                }
                int totalCount = existantList.Count;

                // A list made only of folders has nothing more to send and counts as success.
                if (totalCount == 0 && files.Count > 0)
                {
                    // if count is zero but the list has folders, just return success
                    return true;
                }
                string ftpRootPrint = Functions.StripInitialFtpPrint(this.deployConfig, this.deployConfig.FtpRemotePath);
                Functions.TraceLine(string.Format("Uploading files to ftp server {0} @ {1}", this.deployConfig.FtpServer, ftpRootPrint)); 

                foreach (string file in existantList)
                {
                    counter++;

                    bool fileHasError = false;
                    FileInfo info = new FileInfo(file);
                    try
                    {
                        if (File.Exists(file))
                        {
                            this.solutionControl.UpdateUploadStatus(file, info.Length);
                            try
                            {
                                ActionResult uploadResult = UploadFile(file, 0);
                                if (uploadResult == ActionResult.CatastrophicFailure)
                                {
                                    // With 10 files and a catastrophic failure on the 4th, 10 - 4
                                    // + 1 = 7 failures are added.
                                    solutionControl.TotalUploadFailedCount += totalCount - counter + 1;
                                    result = false;
                                    break;
                                }

                                if (uploadResult == ActionResult.Success)
                                {
                                    successCount++;

                                    solutionControl.TotalUploadedCount++;
                                    solutionControl.TotalByteCount += info.Length;

                                    // The node is found by the file's lowercased path so its
                                    // remote state can be updated after a successful send.
                                    ProjectItemNode pi = nodeCache[file.ToLower()];
                                    if (pi != null)
                                    {
                                        try
                                        {
                                            pi.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyAndRemotely;
                                            pi.RemoteItem.Verified = true;
                                            AddToRemoteItems(pi.RemoteItem);
                                            // UncheckUploadedFiles in deploy.config decides
                                            // whether sent files lose their check mark.
                                            if(this.deployConfig.UncheckUploadedFiles)
                                                this.SolutionControl.UpdateNodeChecked(pi, false);
                                        }
                                        catch(Exception){}
                                    }
                                }
                                else
                                {
                                    solutionControl.TotalUploadFailedCount ++;
                                    fileHasError = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // thread abort exception happens when we're aborting an upload - don't log it

                                if (!(ex is System.Threading.ThreadAbortException) &&
                                    ex.Message.ToLower().IndexOf("cannot access a disposed object") == -1)
                                {
                                    fileHasError = true;

                                    string ftpException = "";

                                    if (ex is FtpException)
                                    {
                                        FtpException ftpex = (FtpException)ex;
                                        ftpException = "\n" + "Ftp info: " + ftpex.ToString();
                                    }

                                    string line = "****************************************************************";
                                    Functions.TraceLine("{3}\nUnable to upload file {0}\nException: {1}{2}\n{3}\n", file, ex.Message, ftpException, line);

                                }

                            }
                        }

                        // One failed file makes the overall result false, but the loop carries on
                        // with the remaining files.
                        result = result && !fileHasError;
                    }
                    catch (Exception ex)
                    {
                        Functions.TraceError("Uploading files loop", ex, false);
                        result = false;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Functions.TraceError("Uploading files", ex, true);
                return false;
            }
            finally
            {
                // This also runs after the early returns, so folders stamped during the directory
                // pass are saved even when no file was sent.
                EnsureNoEmptyDirectoriesChecked(Root);
                deployConfig.Save();
                SolutionControl.Invoke(new MethodInvoker(
                                           delegate { SolutionControl.SolutionTree.AutoCheckChildren = true; } ));
            }
        }

        #endregion

        #region settings
        /// <summary>
        /// Saves the config right away; a config must exist.
        /// </summary>
        internal void ToggleAutoUncheck(bool checkd)
        {
            deployConfig.UncheckUploadedFiles = checkd;
            deployConfig.Save();
        }

        /// <summary>
        /// Opens the settings form, creating a config with defaults when the project has none. On
        /// save, remote state is reset, the tree is rebuilt, and the watcher is started or stopped
        /// to follow the change-tracking setting. A new config the user cancelled is discarded.
        /// </summary>
        internal void ShowEditDeployConfigForm()
        {
            bool editingNew = false;
            if (this.deployConfig == null)
            {
                editingNew = true;
                this.deployConfig = new DeployConfig();
                deployConfig.SetDefaults();
                // Validated is false for a new config and true for an existing one.
                this.deployConfig.Validated = false;
                this.deployConfig.ProjectPath = this.ProjectPath;
            }
            else
            {
                this.deployConfig.Validated = true;
            }

            bool saved = Functions.ShowEditProjectConfigForm(true, this.DeployConfig, this);

            if (saved)
            {
                // Remote state is cleared because the new settings may point at a different server
                // or remote path.
                ClearRemoteNodesCompletely();
                this.SolutionControl.IgnoreTreeNodeChecks = true;
                // RefreshNodes reloads deploy.config from disk, so the saved file, not the object
                // edited in the form, decides what the tree shows. IgnoreTreeNodeChecks is set
                // only for the duration of the refresh.
                RefreshNodes(true);
                this.SolutionControl.IgnoreTreeNodeChecks = false;
                if (editingNew)
                {
                    // A newly configured project has just gained its children, so the root is
                    // opened to show them.
                    this.Root.Expand();
                }

                if (Stons.Settings.TrackChangedItems)
                {
                    this.StartFileSystemWatcher();
                }
                else
                {
                    this.DisposeFileSystemWatcher();
                }


            }
            else
            {
                if (editingNew)
                {
                    this.deployConfig = null;
                }
            }
            // The toolbar is enabled when any project in the solution has a config.
            SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.ToggleToolbarEnabled(SolutionControl.ConfiguredProjectExists()); } ));
        }
        #endregion

        #region remote view

        /// <summary>
        /// Shows the remote side under node. An unverified subtree is fetched from the server
        /// through RefreshRemoteView. A verified one is redisplayed from remoteNodes, and its
        /// expand and check state is kept across the change. The node is then selected on its own.
        /// </summary>
        internal void ShowRemoteView(ProjectItemNode node)
        {
            try
            {
                // Already visible: nothing to do, and the selection is left as it is.
                if (node.RemoteItem.Visible) // already visible
                    return;

                if (!node.RemoteItem.Verified)
                {
                    RefreshRemoteView(node);
                }
                else
                {
                    SolutionControl.Invoke(new MethodInvoker(
                                               delegate
                                                   {
                                                       Dictionary<string, TreeNodeState> treeState =
                                                           new Dictionary<string, TreeNodeState>();

                                                       // Called from inside Invoke, so PreserveTreeState's
                                                       // own Invoke runs straight away on the UI thread.
                                                       PreserveTreeState(treeState, node);

                                                       solutionControl.SolutionTree.BeginUpdate();
                                                       SetRemoteItemVisibility(node, true);
                                                       solutionControl.SolutionTree.UpdateToChecked(node);

                                                       // Only expansion and checks are restored, so the
                                                       // visibility just set is not overwritten by the
                                                       // snapshot.
                                                       SolutionControl.RestoreTreeState(treeState, node, true);
                                                       SolutionControl.SolutionTree.EndUpdate();
                                                   }));
                }
                
                SolutionControl.Invoke(new MethodInvoker(
                                           delegate
                                               {
                                                    // because we're actually diddling the tags manually, it's carrying over the 
                                                    // highlights for already selected nodes.  so, we have to unselect everything before
                                                    // setting the current item
                                                   SolutionControl.SolutionTree.ClearAllSelectedNodes();
                                                   SolutionControl.SolutionTree.SelectedNode = node;
                                               }));
            }
            catch (Exception ex)
            {
                Functions.TraceError("Showing/Refreshing remote view", ex, true);
            }
        }

        /// <summary>
        /// Takes remote-only nodes under node off the tree and clears tooltips. Does nothing if the
        /// remote view is already hidden.
        /// </summary>
        internal void HideRemoteView(ProjectItemNode node)
        {
            if (!node.RemoteItem.Visible)
                return;

            try
            {
                solutionControl.SolutionTree.BeginUpdate();
                SetRemoteItemVisibility(node, false);
                solutionControl.SolutionTree.EndUpdate();
            }
            catch (Exception ex)
            {
                Functions.TraceError("Hiding remote view", ex, true);
            }
        }

        /// <summary>
        /// First sets Visible on every cached node under node. Then, for every known remote item,
        /// sets or clears the tooltip on its cached node anywhere in the project, and adds or
        /// removes the remote-only items under node in the tree.
        /// </summary>
        private void SetRemoteItemVisibility(ProjectItemNode node, bool visible)
        {
            foreach (ProjectItemNode childNode in nodeCache.Values)
            {
                if (Functions.IsUnderNode(node, childNode.LocalPath.ToLower()))
                    childNode.RemoteItem.Visible = visible;
            }

            foreach (RemoteItem ri in remoteNodes.Values)
            {
                if (NodeCache.ContainsKey(ri.LocalPath.ToLower()))
                {
                    // add tooltip to local node
                    ProjectItemNode pi = nodeCache[ri.LocalPath.ToLower()];
                    if (pi != null)
                    {
                        if (!visible)
                        {
                            pi.ToolTipText = null;
                        }
                        else
                        {
                            string tipText = string.Format("Name: {0}", pi.Text);
                            // A DateTime.MinValue remote time means no time is known, so that
                            // tooltip line is left out.
                            if(ri.DateTime != DateTime.MinValue)
                                tipText += string.Format("\nLast write time: {0}", ri.DateTime.ToString("dd/MM/yy h:mm tt"));
                            
                            // Folders get no size line.
                            if (ri.ItemType != FtpItemType.Directory)
                                tipText += string.Format("\nFile size: {0}", Strings.GetFileSize(ri.Size));

                            pi.ToolTipText = tipText;
                        }
                    }

                }

                if (ri.ItemStatus == ItemStatus.ExistsRemotelyNotLocally &&
                    Functions.IsUnderNode(node, ri.LocalPath))
                {
                    if (visible)
                    {
                        // RestoreRemoteOnlyNodeIntoTree only adds nodes that are not already in a
                        // tree and whose parent is cached.
                        RestoreRemoteOnlyNodeIntoTree(ri);
                    }
                    else
                    {
                        // Only the tree entry is removed; the node stays in nodeCache so it can be
                        // shown again without another fetch.
                        solutionControl.SolutionTree.RemoveNode(nodeCache[ri.LocalPath.ToLower()]);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the remote side of node's subtree from the server. It connects, snapshots the
        /// tree state, drops remote-only entries under node and marks every cached node there as
        /// local-only and unverified. Then it fetches the listing recursively, binds it into the
        /// tree and restores the snapshot. On failure the remote view is hidden. Returns the fetch
        /// result, or CatastrophicFailure when it cannot connect.
        /// </summary>
        internal ActionResult RefreshRemoteView(ProjectItemNode node)
        {
            Functions.TraceLine();
            Functions.TraceLine("Refreshing remote view for " + Functions.StripInitialFtpPrint(this.deployConfig, node.RemotePathWithRoot));
            ActionResult fetchResult = ActionResult.None;

            try
            {
                string msg = String.Format("Parsing remote items for {0}...", node.Text);

                SolutionControl.Invoke(new MethodInvoker(delegate
                                                             {
                                                                 this.solutionControl.SolutionTree.BeginUpdate();
                                                                 this.solutionControl.StatusLabel.Text =msg;
                                                             }));

                if (!SetFtpClient())
                {
                    this.solutionControl.UpdateStatus("Unable to connect to server");
                    Functions.TraceLine("Unable to connect to server");
                    return ActionResult.CatastrophicFailure;
                }

                Dictionary<string, TreeNodeState> treeState = new Dictionary<string, TreeNodeState>();
                // The snapshot is taken before any node is removed, so that state can be restored
                // onto the rebuilt subtree.
                PreserveTreeState(treeState, node);

                // first unmask all the sub nodes
                SolutionControl.Invoke(new MethodInvoker(delegate
                                                             {
                                                                 List<RemoteItem> removeList = new List<RemoteItem>();
                                                                 // remove all remote cache items except for parent node
                                                                 foreach (RemoteItem kvp in remoteNodes.Values)
                                                                 {
                                                                     if (kvp.ItemStatus == ItemStatus.ExistsRemotelyNotLocally &&
                                                                         Functions.IsUnderNode(node, kvp.LocalPath))
                                                                         removeList.Add(kvp);
                                                                 }

                                                                 foreach (RemoteItem ri in removeList)
                                                                 {
                                                                     SolutionControl.SolutionTree.RemoveNode(
                                                                         nodeCache[ri.LocalPath.ToLower()]);
                                                                     remoteNodes.Remove(ri.LocalPath.ToLower());
                                                                     nodeCache.Remove(ri.LocalPath.ToLower());
                                                                 }

                                                                 foreach (ProjectItemNode tn in nodeCache.Values)
                                                                 {
                                                                     if (Functions.IsUnderNode(node, tn.LocalPath))
                                                                     {
                                                                         // Every cached node under node starts as local-only
                                                                         // and unverified; the fetch and binding below then
                                                                         // mark what the server actually has.
                                                                         tn.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyNotRemotely;
                                                                         tn.RemoteItem.Verified = false;
                                                                     }
                                                                 }
                                                             }));

                Dictionary<string, RemoteItem> list = new Dictionary<string, RemoteItem>();

                string remoteNodePath = GetRemoteFromLocalPath(node.RemoteItem.LocalPath, true);
                // list is filled with RemoteItem objects keyed by lowercased local path, folders
                // before their contents.
                fetchResult = FetchRemoteDirectoryData(remoteNodePath, list, true);

                // set all to verified
                foreach (ProjectItemNode tn in nodeCache.Values)
                {
                    if (Functions.IsUnderNode(node, tn.LocalPath))
                    {
                        tn.RemoteItem.Verified = true;
                    }
                }

                if (fetchResult == ActionResult.Success)
                {
                    SolutionControl.Invoke(new MethodInvoker(
                                               delegate
                                                   {
                                                       BindVerifiedRemoteItems(node, list);
                                                       // The node is looked up in the cache again after
                                                       // binding, and the state restores below use that
                                                       // cached node.
                                                       node = nodeCache[node.LocalPath.ToLower()];
                                                       SolutionControl.RestoreTreeState(treeState, node);
                                                       SetRemoteItemVisibility(node, true);
                                                       SolutionControl.SolutionTree.UpdateToChecked(node);
                                                       // The full restore is followed by an expand-only
                                                       // restore, because making the subtree visible and
                                                       // updating checks can undo expansion.
                                                       SolutionControl.RestoreTreeState(treeState, node, true);
                                                   }));
                }
                else
                {
                    // This runs on the calling thread, not through Invoke.
                    SetRemoteItemVisibility(node, false);
                }
            }
            catch(Exception ex)
            {
                Functions.TraceError("Refresh remote view", ex, true);
            }
            finally
            {
                // The closing expand and EndUpdate only run when called from another thread.
                if (this.solutionControl.InvokeRequired)
                    this.solutionControl.Invoke(new MethodInvoker(
                                                delegate
                                                    {
                                                        node.Expand();

                                                        SolutionControl.SolutionTree.EndUpdate();
                                                    }));

                // Every remote view refresh ends disconnected.
                this.SolutionControl.DisconnectFtpClient();
            }

            Functions.TraceLine("Remote view refresh complete");
            return fetchResult;
        }
        
        /// <summary>
        /// Lists one remote folder into items, adding the folder's own entry if it is missing. Each
        /// child gets size, time, type and a status based on whether it exists locally, and
        /// subfolders are fetched recursively when recurse is set. A 550 reply on the first, empty
        /// call marks the local subtree as not on the server. Connection errors reconnect and retry
        /// this folder.
        /// </summary>
        internal ActionResult FetchRemoteDirectoryData(string workingDir, Dictionary<string, RemoteItem> items, bool recurse)
        {
           try
            {
                // Paths that Functions.IsDotted flags are treated as done.
                if (Functions.IsDotted(workingDir))
                    return ActionResult.Success;

                // "/" becomes the empty root, backslashes become "/" and doubled slashes collapse.
                // A trailing "/" is then added: "/www\css" becomes "/www/css/".
                workingDir = workingDir == "/" ? string.Empty : workingDir.Replace(@"\", "/").Replace("//", "/");

                // The display form is taken before the trailing slash is added and is only used
                // for the status text and trace.
                string pWorkingDir = Functions.StripInitialFtpPrint(this.deployConfig, workingDir);
                if (!workingDir.EndsWith("/"))
                    workingDir += "/";

                FtpItemInfoList folder = null;

                try
                {
                    SolutionControl.Invoke( new MethodInvoker(delegate
                        {
                            string remoteDisplay = GetRelativeProjectItemPathRemote(pWorkingDir);
                            Functions.TraceLine(string.Format("Parsing directory {0}", pWorkingDir));
                            if (remoteDisplay == string.Empty)
                                remoteDisplay = "<root>";
                            
                            this.solutionControl.StatusLabel.Text ="Parsing " + remoteDisplay + "...";
                            })
                            );


                    string fullyQualifiedSource = deployConfig.FullifyPath(workingDir);
                    this.solutionControl.Ftp.ChangeCurrentFolder(fullyQualifiedSource);
                    folder = this.solutionControl.Ftp.GetFolderContents();


                    // GetLocalFromRemotePath trims the trailing separator, so "/www/css/" gets the
                    // key of "c:\site\css", the same key its parent used for it.
                    string localForWorkingDir = GetLocalFromRemotePath(workingDir);
                    if (!items.ContainsKey(localForWorkingDir.ToLower()))
                    {
                        RemoteItem dir = RemoteItemFromRemotePath(workingDir);
                        dir.ItemStatus = (Directory.Exists(dir.LocalPath) ? ItemStatus.ExistsLocallyAndRemotely : ItemStatus.ExistsRemotelyNotLocally);
                        dir.Verified = true;
                        dir.ItemType = FtpItemType.Directory;
                        items.Add(dir.LocalPath.ToLower(), dir);
                    }
                }
                catch (Exception ex)
                {
                    // can happen when trying to mask a remote path with no files
                    if(ex is FtpReplyException && ex.Message.IndexOf("(reply code 550)") > -1 && items.Count == 0)
                    {
                        string localDir = GetLocalFromRemotePath(workingDir);
                        foreach (ProjectItemNode childNode in this.nodeCache.Values)
                        {
                            if (Functions.IsUnderNode(localDir, childNode.LocalPath))
                            {
                                RemoteItem dir = RemoteItemFromRemotePath(GetRemoteFromLocalPath(childNode.LocalPath, true));
                                dir.ItemStatus = ItemStatus.ExistsLocallyNotRemotely;
                                dir.Verified = true;
                                items.Add(dir.LocalPath.ToLower(), dir);
                            }
                        }

                        return ActionResult.Success;
                    } 
                    // The client is dropped so that AutoEnsureConnect opens a new one. The folder
                    // is then fetched again with the same arguments.
                    if (Functions.IsFtpConnectionError(ex))
                    {
                        this.solutionControl.Ftp = null;
                        if (!AutoEnsureConnect())
                        {
                            MessageBox.Show(
                                "Your remote FTP connection was lost and could not be reconnected.", "Disconnect Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Functions.TraceLine("Error connecting to mask remote view - " + ex.Message);
                            return ActionResult.CatastrophicFailure;
                        }

                        // retry the same operation:

                        ActionResult result = FetchRemoteDirectoryData(workingDir, items, recurse);
                        if (result == ActionResult.CatastrophicFailure)
                            return ActionResult.CatastrophicFailure;
                        else
                            return result;
                    }
                    Functions.TraceError("Mask getting folder contents", ex, true);
                }

                long totalBytes = 0;

                foreach (FtpItemInfo fi in folder)
                {
                    try
                    {
                        // Entries whose names are only dots and spaces, such as "." and "..", are
                        // skipped.
                        if (fi.Name.Trim(".".ToCharArray()).Trim() == string.Empty)
                            continue;

                        string remotePath = workingDir + fi.Name;
                        RemoteItem ri = RemoteItemFromRemotePath(remotePath);
                        ri.Size = fi.Size;
                        ri.DateTime = fi.DateTime;
                        ri.Verified = true;
                        // Add throws if the same local path is listed twice; the catch below then
                        // fails the whole fetch.
                        items.Add(ri.LocalPath.ToLower(), ri);
                        totalBytes += ri.Size;
                        switch (fi.Type)
                        {
                            case FtpItemType.Directory:
                                ri.ItemType = FtpItemType.Directory;
                                ri.ItemStatus = (Directory.Exists(ri.LocalPath) ? ItemStatus.ExistsLocallyAndRemotely : ItemStatus.ExistsRemotelyNotLocally);

                                try
                                {
                                    //replace the original contents
                                    if (recurse)
                                    {

                                        // A catastrophic failure in a subfolder stops the whole
                                        // fetch; a plain failure there is ignored at this level.
                                        ActionResult fetchResult = FetchRemoteDirectoryData(remotePath, items, recurse);
                                        if (fetchResult == ActionResult.CatastrophicFailure)
                                            return ActionResult.CatastrophicFailure;
                                    }

                                    //update size in items with one from databse
                                    string newLocalDir = GetLocalFromRemotePath(remotePath);
                                    // The subfolder's entry holds the total of its own contents by
                                    // now, and that is added on top of its listed size, which was
                                    // counted above.
                                    if (items.ContainsKey(newLocalDir.ToLower()))
                                    {
                                        RemoteItem ri2 = items[newLocalDir.ToLower()];
                                        totalBytes += ri2.Size;
                                    }
                                }
                                catch (System.Threading.ThreadAbortException)
                                {
                                    return ActionResult.Failure;
                                }
                                catch (Exception ex2)
                                {
                                    // we don't want the ftplib trace throwing the output pane up in our face every time
                                    Functions.TraceLine("Error masking directory: " + ri.RemotePath, ex2.ToString(),
                                                        false);
                                    return ActionResult.Failure;
                                }

                                break;
                            case FtpItemType.File:
                                // Set item status here for non-remote files only
                                ri.ItemStatus = (File.Exists(ri.LocalPath)  ? ItemStatus.ExistsLocallyAndRemotely : ItemStatus.ExistsRemotelyNotLocally);
                                ri.ItemType = FtpItemType.File;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Functions.TraceError("Masking directory node " + fi.Name, ex, true);
                        return ActionResult.Failure;
                    }

                    // The current folder's entry is rewritten after each child, so it ends up
                    // holding the running total of everything listed below it.
                    items[GetLocalFromRemotePath(workingDir).ToLower()].Size = totalBytes;
                }
            }
            catch (Exception ex)
            {
                Functions.TraceError("Masking directory node", ex, true);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }
        
        

        /// <summary>
        /// Builds a RemoteItem with only its two paths set; callers fill in status, type, size and
        /// verification.
        /// </summary>
        private RemoteItem RemoteItemFromRemotePath(string remotePath)
        {
            RemoteItem ri = new RemoteItem();
            string local = GetLocalFromRemotePath(remotePath);
            ri.LocalPath = local;
            ri.RemotePath = remotePath;

            return ri;
        }

        /// <summary>
        /// Records each fetched item in remoteNodes and binds it to a node, in the order list
        /// enumerates. A child can only be placed under its parent if the parent's node was bound
        /// or cached earlier.
        /// </summary>
        private void BindVerifiedRemoteItems(ProjectItemNode node, Dictionary<string, RemoteItem> list)
        {
            foreach (KeyValuePair<string,RemoteItem> pair in list)
            {
                AddToRemoteItems(pair.Value);
                BindSingleRemoteItemToTreeNode(pair.Value);
            }
        }

        private void RestoreRemoteOnlyNodeIntoTree(RemoteItem ri)
        {
            // Restores a hidden remote-only node into the tree from the cache. The cache lookup
            // throws if the path was never bound.
            ProjectItemNode node = NodeCache[ri.LocalPath.ToLower()];
            
            // the node is already in the tree
            if(node.TreeView != null)
                return;

            string parentPath = Path.GetDirectoryName(node.LocalPath);

            // if the parent doesn't exist in cache, don't show it.  refreshes drop all then the parent will get it later if the relationship is correct
            if (!NodeCache.ContainsKey(parentPath.ToLower()))
                return;
            
            // Only remote-only items are placed; for other statuses the local node is already in
            // the tree.
            if (ri.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
            {
                ProjectItemNode parent = NodeCache[parentPath.ToLower()];
                // The node is re-added through AddItemNode, which copies the parent's visibility
                // and replaces the node's RemoteItem with ri.
                AddItemNode(parent, node, ri);
            }
        }


        // remote only
        private ProjectItemNode BindSingleRemoteItemToTreeNode(RemoteItem ri)
        {
            // An existing node keeps its place and only takes the new RemoteItem. A missing one is
            // created as remote-only under its cached parent.
            ProjectItemNode tn = null;
            ProjectItemNode parent = null;

            string parentPath = Path.GetDirectoryName(ri.LocalPath);
            if (NodeCache.ContainsKey(parentPath.ToLower()))
            {
                parent = NodeCache[parentPath.ToLower()];
            }

            if (NodeCache.ContainsKey(ri.LocalPath.ToLower()))
            {
                tn = NodeCache[ri.LocalPath.ToLower()];
            }

            if (tn == null)
            {
                ProjectItemType type = ri.ItemType == FtpItemType.File ? ProjectItemType.File : ProjectItemType.Directory;

                // A path with no node cannot exist locally, so the item is marked remote-only
                // before the node is built.
                ri.ItemStatus = ItemStatus.ExistsRemotelyNotLocally;
                tn = AddItemNode(parent, ri.LocalPath, type, ri);
            }
            else
            {
                tn.RemoteItem = ri;
            }
            
            return tn;
        }

        #endregion

        #region remote download

        /// <summary>
        /// Downloads every non-New item under the selected nodes, folders before their contents.
        /// The watcher is paused meanwhile so that downloaded files are not marked as changed. Only
        /// files count towards the success and failure totals, and the output pane is shown when
        /// any file failed.
        /// </summary>
        internal void DownloadSelectedItems()
        {
            try
            {
                if (this.fileSystemWatcher != null)
                {
                    // Events are turned back on in the finally, whatever the outcome.
                    this.fileSystemWatcher.EnableRaisingEvents = false;
                }

                // make a copy of the selected collection, since we're changing checked states
                List<TreeNode> origNodeList = SolutionControl.SolutionTree.SelectedNodesNow();

                string status = "Downloading selected remote items";
                SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.StatusLabel.Text = status; } ));
                Functions.TraceLine();
                Functions.TraceLine(status);

                if (!this.SetFtpClient())
                {
                    this.solutionControl.UpdateStatus("Unable to connect to server");
                    Functions.TraceLine("Unable to connect to server");
                    return;
                }

                Dictionary<string, bool> downloadList = new Dictionary<string, bool>();
                int successCount = 0;
                int failCount = 0;
                int totalCount = 0;
                // A null entry in the selection ends the whole operation; the finally still
                // resumes the watcher and disconnects.
                foreach (ProjectItemNode n in origNodeList)
                {
                    if (n == null)
                        return;

                    GetAllRemotePathsRecursive(n, downloadList);
                }

                // totalCount counts files only, to match the success and failure counters.
                foreach(KeyValuePair<string, bool> kvp in downloadList)
                {
                    ProjectItemNode pi = nodeCache[kvp.Key];
                    if (pi.ItemType == ProjectItemType.File)
                    {
                        totalCount++;
                    }
                    
                }
                // downloadList keeps the order GetAllRemotePathsRecursive gave it, which adds a
                // folder before its contents, so each local folder exists before its files arrive.
                foreach (KeyValuePair<string, bool> kvp in downloadList)
                {
                    if (!nodeCache.ContainsKey(kvp.Key))
                    {
                            throw new Exception("test");
                    }
                    // Keys are lowercased local paths, which is the form nodeCache uses.
                    ProjectItemNode pi = nodeCache[kvp.Key];
                    bool success = DownloadRemoteItem(pi);

                    if (pi.ItemType == ProjectItemType.File)
                    {
                        if(success)
                        {
                            successCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }

                    // Progress is reported after every item, folders included.
                    string msg = string.Format("{0} downloaded, {1} failed out of {2}", successCount, failCount, totalCount);
                    SolutionControl.UpdateStatus(null, null, -1, msg, null);
                }

                // The client is disconnected here and again in the finally, so the finally also
                // covers the early exits.
                this.SolutionControl.DisconnectFtpClient();

                if (failCount > 0)
                {
                    Functions.ShowOutputWindowPane();
                }
                status = "Remote item(s) download complete";
                Functions.TraceLine(status);
                SolutionControl.Invoke(new MethodInvoker(delegate { solutionControl.StatusLabel.Text=status; } ));
            }
            catch (Exception ex)
            {
                Functions.TraceError("Downloading remote items", ex, true);
            }
            finally
            {
                if (this.fileSystemWatcher != null)
                {
                    this.fileSystemWatcher.EnableRaisingEvents = true;
                }
                this.SolutionControl.DisconnectFtpClient();
            }
        }

        /// <summary>
        /// A folder is created locally if it is missing; a file is received into its
        /// RemoteItem.LocalPath from the full remote path. On success the node and its subtree are
        /// converted to local-and-remote. Failures trace only the first line of the innermost
        /// exception and return false.
        /// </summary>
        private bool DownloadRemoteItem(ProjectItemNode pi)
        {
            bool isSuccess = false;
            if (pi.ItemType == ProjectItemType.Directory)
            {
                try
                {
                    if (!Directory.Exists(pi.LocalPath))
                    {
                        Functions.TraceLine("Creating directory {0}...", pi.LocalPath);
                        Directory.CreateDirectory(pi.LocalPath);
                        Functions.Trace("complete");
                    }
                    isSuccess = true;
                    ConvertRemoteItemToLocalItem(pi, true);
                }
                catch (Exception ex)
                {
                    string txt = TalleZa.Library.Functions.GetDeepestException(ex).Message;
                    txt = txt.Split("\n".ToCharArray())[0];
                    Functions.Trace("failed - " + txt);
                    isSuccess = false;
                }
            }
            else if (pi.ItemType == ProjectItemType.File)
            {

                try
                {
                    string fullFtpPath = deployConfig.FullifyPath(pi.RemoteItem.RemotePath);
                    // ftprel is only used for the trace line.
                    string ftprel = Functions.StripInitialFtp(deployConfig, deployConfig.FullifyPath(pi.RemoteItem.RemotePath));
                    Functions.TraceLine("Downloading {0} to {1}...", ftprel, pi.LocalPath);
                    this.SolutionControl.Ftp.ReceiveFile(fullFtpPath, pi.RemoteItem.LocalPath);
                    Functions.Trace("complete");
                    isSuccess = true;
                    ConvertRemoteItemToLocalItem(pi, true);
                }
                catch (Exception ex)
                {
                    string txt = TalleZa.Library.Functions.GetDeepestException(ex).Message;
                    txt = txt.Split("\n".ToCharArray())[0];
                    Functions.Trace("failed - " + txt);
                    isSuccess = false;
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Adds pi's lowercased path (skipping New items and duplicates) and then its contents, so
        /// folders come before their files. For a file only the first child, its grouped twin, is
        /// followed.
        /// </summary>
        private void GetAllRemotePathsRecursive(ProjectItemNode pi, Dictionary<string,bool> report)
        {
            if (pi.ItemType == ProjectItemType.File)
            {
                if (pi.RemoteItem.ItemStatus != ItemStatus.New && !report.ContainsKey(pi.LocalPath.ToLower()))
                {
                    report.Add(pi.LocalPath.ToLower(), false);
                }

                if (pi.Nodes.Count > 0)
                {
                    GetAllRemotePathsRecursive(pi.Nodes[0] as ProjectItemNode, report);
                }
            }
            else if (pi.ItemType == ProjectItemType.Directory || pi.ItemType == ProjectItemType.Project)
            {
                if (pi.RemoteItem.ItemStatus != ItemStatus.New && !report.ContainsKey(pi.LocalPath.ToLower()))
                {
                    report.Add(pi.LocalPath.ToLower(), false);
                }

                if (pi.Nodes.Count > 0)
                {
                    foreach (ProjectItemNode childItem in pi.Nodes)
                    {
                        GetAllRemotePathsRecursive(childItem, report);
                    }
                }
            }
        }

        /// <summary>
        /// Marks a non-New node as existing on both sides, stamps it in UploadLog so it does not
        /// look modified locally, and unchecks it. Then it walks up through remote-only ancestors
        /// doing the same and, when recurse is set, converts all children too.
        /// </summary>
        private void ConvertRemoteItemToLocalItem(ProjectItemNode pi, bool recurse)
        {
            try
            {
                // first set how it appears in the tree:
                if (pi.RemoteItem.ItemStatus != ItemStatus.New)
                {
                    pi.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyAndRemotely;
                    string localRelPath = GetRelativeProjectItemPathLocal(pi.LocalPath).ToLower();
                    LogFileUpload(localRelPath);

                    SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.SolutionTree.SetNodeCheckState(pi, CheckState.Unchecked); } ));
                }
                // if parent directory is ExistsRemotelyNotLocally, then ascend the tree for all those nodes that check out until they don't 
                // which means up to now, the entire tree of them exists
                
                ProjectItemNode parentNode = pi.Parent as ProjectItemNode;
                // Only a folder parent starts the upward walk. It stops at the first ancestor that
                // is not remote-only.
                if (parentNode.ItemType == ProjectItemType.Directory)
                {
                    ProjectItemNode tempNode = parentNode;
                    while (tempNode.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
                    {
                        tempNode.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyAndRemotely;
                        // Invoke runs the delegate before returning, so it sees tempNode as it is
                        // now, before the loop moves tempNode up.
                        SolutionControl.Invoke(new MethodInvoker(delegate { SolutionControl.SolutionTree.SetNodeCheckState(tempNode, CheckState.Unchecked); } ));
                        string localRelPath = GetRelativeProjectItemPathLocal(tempNode.LocalPath).ToLower();
                        LogFileUpload(localRelPath);

                        tempNode = tempNode.Parent as ProjectItemNode;
                    }
                }

                if (recurse)
                {
                    foreach (ProjectItemNode childNode in pi.Nodes)
                    {
                        ConvertRemoteItemToLocalItem(childNode, true);
                    }
                }

            }
            catch (Exception ex)
            {
                Functions.TraceError("Reverting remote items to local", ex, true);
            }
        }

        #endregion

        #region remote delete

        /// <summary>
        /// Deletes each selected node on the server, then updates the tree only for those that
        /// succeeded. The progress total is the selection count.
        /// </summary>
        internal void DeleteSelectedRemoteItems()
        {
            try
            {
                string status = null;
                // status is assigned inside Invoke, which finishes before returning, so it is set
                // before the trace line below reads it.
                SolutionControl.Invoke(new MethodInvoker(delegate { status = "Deleting selected remote items"; SolutionControl.StatusLabel.Text = status; } ));
                Functions.TraceLine();
                Functions.TraceLine(status);

                if (!this.SetFtpClient())
                {
                    this.solutionControl.UpdateStatus("Unable to connect to server");
                    Functions.TraceLine("Unable to connect to server");
                    return;
                }

                ArrayList succeedItems = new ArrayList();
                int successCount = 0;
                int failCount = 0;
                List<TreeNode> origNodeList = SolutionControl.SolutionTree.SelectedNodesNow();

                foreach (ProjectItemNode node in origNodeList)
                {
                    if (DeleteRemoteItem(node))
                    {
                        succeedItems.Add(node);
                        successCount++;
                    }
                    else
                    {
                        failCount++;
                    }
                    string msg =
                        string.Format("{0} deleted, {1} failed out of {2}",
                                      successCount, failCount, origNodeList.Count);
                    SolutionControl.UpdateStatus(null, null, -1, msg, null);
                }

                // The tree is changed only after all deletions, so the selection is not disturbed
                // while the loop runs.
                foreach (ProjectItemNode node in succeedItems)
                {
                    RemoveRemoteItem(node);
                }

                SolutionControl.Invoke(new MethodInvoker(
                                           delegate()
                                               {
                                                   status = "Remote items delete complete";
                                                   this.solutionControl.StatusLabel.Text = status;
                                                   Functions.TraceLine(status);
                                               }));
            }
            catch (Exception ex)
            {
                Functions.TraceError("Deleting remote items", ex, true);
            }
            finally
            {
                this.SolutionControl.DisconnectFtpClient();
            }
        }

        /// <summary>
        /// Updates the tree after a remote delete. If the item still exists locally, its non-New
        /// children are handled first and the node becomes local-only. Otherwise the whole node is
        /// removed as remote-only. New nodes are ignored.
        /// </summary>
        private void RemoveRemoteItem(ProjectItemNode n)
        {
            if(n.RemoteItem.ItemStatus == ItemStatus.New)
                return;

            if(ItemExists(n))
            {
                // copy the children first, because we're changing the collection we're iterating
                List<ProjectItemNode> removeList = new List<ProjectItemNode>();
                // The children are copied first, because RemoveRemoteOnlyItemNode removes nodes
                // from n.Nodes while the loop runs.
                foreach (ProjectItemNode childNode in n.Nodes)
                {
                    removeList.Add(childNode);
                }

                foreach (ProjectItemNode childNode in removeList)
                {
                    if (childNode.RemoteItem.ItemStatus != ItemStatus.New)
                        RemoveRemoteItem(childNode);
                }

                n.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyNotRemotely;
                remoteNodes.Remove(n.LocalPath.ToLower());
            }
            else
            {
                RemoveRemoteOnlyItemNode(n);
            }
        }

        /// <summary>
        /// Returns true when the server copy is gone, either deleted now or already missing, and
        /// false on any other error. Files also delete the remote copy of their first grouped
        /// child. Other item types return false.
        /// </summary>
        private bool DeleteRemoteItem(ProjectItemNode pi)
        {
            try
            {
                if (pi.RemoteItem == null)
                {
                    return false;
                }

                string cwd = this.solutionControl.Ftp.GetCurrentFolder();
                // rel is only used in trace lines.
                string rel = Functions.StripInitialFtpPrint(this.deployConfig, Functions.CombineRemotePaths(cwd, pi.RemoteItem.RemotePath));

                bool doesntExistRemotely = false;
                if (pi.ItemType == ProjectItemType.Directory)
                {
                    try
                    {
                        Functions.TraceLine("Deleting remote folder {0}...", rel);
                        // Ensures exactly one trailing slash: "/www/css//" becomes "/www/css/".
                        string remotePath = pi.RemoteItem.RemotePath.TrimEnd(new[] { '/' }) + "/";

                        try
                        {
                            this.solutionControl.Ftp.DeleteFolder(deployConfig.FullifyPath(remotePath), true);
                            Functions.Trace("complete");
                        }
                        catch (FtpReplyException ex)
                        {
                            // messages for deleting a folder when it doesn't exist are different than multidelete
                            if (!Functions.ValidateFtpMessage(ex.Message, FtpMessage.ItemMissing))
                                throw;

                        }
                        // Reached after a successful delete or an item-missing reply; both mean
                        // the folder is no longer on the server.
                        doesntExistRemotely = true;
                    }
                    catch (Exception ex)
                    {
                        Functions.Trace("failed (error below)");
                        Functions.TraceError(ex, false);
                        Functions.ShowOutputWindowPane();
                        doesntExistRemotely = false;
                    }
                }

                if (pi.ItemType == ProjectItemType.File)
                {
                    try
                    {
                        Functions.TraceLine("Deleting remote file {0}...", rel);
                        try
                        {
                            this.solutionControl.Ftp.DeleteFile(deployConfig.FullifyPath(pi.RemoteItem.RemotePath));
                            Functions.Trace("complete");
                        }
                        catch (FtpReplyException ex)
                        {
                            // messages for deleting a folder when it doesn't exist are different than multidelete
                            if (!Functions.ValidateFtpMessage(ex.Message, FtpMessage.ItemMissing))
                                throw;
                        }

                        if (pi.Nodes.Count > 0)
                        {
                            // This is here to delete .cs files grouped with .aspx files:
                            ProjectItemNode firstSubNode = pi.Nodes[0] as ProjectItemNode;
                            Functions.TraceLine("Deleting remote file {0}...", firstSubNode.RemoteItem.RemotePath);
                            try
                            {
                                this.solutionControl.Ftp.DeleteFile(deployConfig.FullifyPath(firstSubNode.RemoteItem.RemotePath));
                                Functions.Trace("complete");
                            }
                            catch (FtpReplyException ex)
                            {
                                // messages for deleting a folder when it doesn't exist are different than multidelete
                                if (!Functions.ValidateFtpMessage(ex.Message, FtpMessage.ItemMissing))
                                    throw;
                            }
                        }
                        doesntExistRemotely = true;
                    }
                    catch (Exception ex)
                    {
                        // Permission and in-use failures get short explanations; other errors are
                        // traced in full.
                        if (Functions.ValidateFtpMessage(ex.Message, FtpMessage.InvalidPerms))
                        {
                            Functions.Trace("failed - access was denied - check permissions on remote server.");
                        }
                        else if (Functions.ValidateFtpMessage(ex.Message, FtpMessage.ItemInUse))
                        {
                            Functions.Trace("failed - the file is in use.");
                        }
                        else
                        {
                            Functions.Trace("failed (error below)");
                            Functions.TraceError(ex, false);
                        }

                        Functions.ShowOutputWindowPane();
                        doesntExistRemotely = false;
                    }
                }

                return doesntExistRemotely;
            }
            catch (Exception ex)
            {
                string path = pi.RemoteItem != null ? pi.RemoteItem.RemotePath : "null";
                Functions.TraceError("Deleting remote item " + path, ex, true);
            }

            return false;
        }

        #endregion

        #region remote rename

        /// <summary>
        /// Renames one remote item through a fresh connection and then moves its node in the tree.
        /// On failure the node text is set back to the local file name and the user is told why. A
        /// file with a grouped child renames that child too, by calling itself with the old name
        /// replaced in the child's text: "Default.aspx" to "Home.aspx" turns "Default.aspx.cs" into
        /// "Home.aspx.cs".
        /// </summary>
        internal void RenameSelectedItem(ProjectItemNode pi, string newName)
        {
            try
            {
                if (pi == null)
                    return;

                string status = null;
                this.solutionControl.Invoke(new MethodInvoker(delegate
                                                                 {
                                                                     status = "Renaming selected remote item";
                                                                     this.solutionControl.StatusLabel.Text =
                                                                         status;
                                                                     Functions.TraceLine();
                                                                     Functions.TraceLine(status);
                                                                 }));

                if (!this.SetFtpClient())
                {
                    this.solutionControl.UpdateStatus("Unable to connect to server");
                    Functions.TraceLine("Unable to connect to server");
                    return;
                }

                string rpath = Path.GetDirectoryName(pi.RemoteItem.RemotePath);
                string oldName = Path.GetFileName(pi.RemoteItem.RemotePath);
                // The client moves into the item's remote folder so that RenameFile can work with
                // bare names.
                this.solutionControl.Ftp.ChangeCurrentFolder(deployConfig.FullifyPath(rpath));
                try
                {
                    // newRemotePath is only built for the trace line.
                    string newRemotePath = pi.RemoteItem.RemotePath.Substring(0,
                                                                              pi.RemoteItem.RemotePath.Length - oldName.Length) +
                                           newName;

                    Functions.TraceLine("Renaming {0} to {1}...", pi.RemoteItem.RemotePath, newRemotePath);

                    this.solutionControl.Ftp.RenameFile(oldName, newName);
                    Functions.Trace("complete");
                }
                catch (Exception ex)
                {
                    SolutionControl.Invoke(new MethodInvoker(delegate
                                                       {
                                                           pi.Text = Path.GetFileName(pi.LocalPath);
                                                       }));
                    if (Functions.ValidateFtpMessage(ex.Message, FtpMessage.ItemExists))
                    {
                        string msg = "An item already exists with that name.";
                        MessageBox.Show(msg, "Dispatch Rename Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Functions.Trace("failed - " + msg);
                        return;
                    }
                    if (Functions.ValidateFtpMessage(ex.Message, FtpMessage.ItemInUse))
                    {
                        string msg = "The item you are trying to rename is being used by another process.";
                        Functions.Trace("failed - " + msg);
                        MessageBox.Show(msg,"Rename Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    string txt = TalleZa.Library.Functions.GetDeepestException(ex).Message;
                    Functions.Trace("failed - " + txt);
                    MessageBox.Show(txt, "Rename Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The new local path is the item's local folder plus newName.
                string newLocalPath = Path.Combine(Path.GetDirectoryName(pi.RemoteItem.LocalPath), newName);
                this.solutionControl.Invoke(
                    new MethodInvoker(delegate { UpdateNodePlacementInTree(pi, pi.LocalPath, newLocalPath); }));

                status = "Remote item rename complete";
                this.solutionControl.Invoke(new MethodInvoker(delegate { this.solutionControl.StatusLabel.Text = status; }));

                if (pi.ItemType == ProjectItemType.File && pi.Nodes.Count > 0)
                {
                    //if there is some child nodes underneath this, meaning that its a file,
                    // this code is needed to telescope down !! otherwise the child routine fails!!
                    // e.g. Default.aspx contains Default.aspx.cs's in sub nodes!!
                    ProjectItemNode node1 = pi.Nodes[0] as ProjectItemNode;
                    string csFilename = node1.Text.Replace(oldName, newName);
                    // The recursive call opens its own connection and disconnects in its finally,
                    // then this call's finally disconnects again.
                    RenameSelectedItem(node1, csFilename);
                }

            }
            catch (Exception ex)
            {
                Functions.TraceError("Renaming remote item", ex, true);
            }
            finally
            {
                this.SolutionControl.DisconnectFtpClient();
            }
        }

        // Used for remote renaming, because the node needs to be put into the correct order after its moved upwards
        private void UpdateNodePlacementInTree(ProjectItemNode renamedNode, string oldPath, string newLocalPath)
        {
            // Rearranges the tree after a remote rename, depending on whether a node already
            // exists at the new local path. If none does, a node present on both sides keeps its
            // old name locally while its remote items reappear as remote-only under the new path;
            // any other node is given the new paths and moved to its sorted place. If one does,
            // the renamed node's children are moved under it and the renamed node is removed.
            try
            {
                #region localparent doesn't exist

                if (!nodeCache.ContainsKey(newLocalPath.ToLower()))
                {
                    // when local parent doesn't exist, the node is under new appearing as remote
                    if (renamedNode.RemoteItem.ItemStatus == ItemStatus.ExistsLocallyAndRemotely)
                    {
                        // if it started out as locally and remotely exists, then when renamed all its children
                        // which exist also want to rename.  So, forcing that would make them hide under this node
                        // which exists because of a node with currently the same name remotely.
                        // That's incorrect, because those safe children should be remote-only, that way they're
                        // visible under the new appearing parent.

                        renamedNode.Text = Path.GetFileName(renamedNode.LocalPath);
                        // Remote items under the old path are cloned with their local path
                        // rewritten and marked remote-only: "c:\site\old\a.css" becomes
                        // "c:\site\new\a.css", with a remote path without the root.
                        Dictionary<string, RemoteItem> cleanRemoteList = new Dictionary<string, RemoteItem>();

                        foreach (RemoteItem ri in remoteNodes.Values)
                        {
                            if (Functions.IsUnderNode(oldPath, ri.LocalPath))
                            {
                                RemoteItem cleanRemoteItem = ri.Clone();
                                cleanRemoteItem.LocalPath = ri.LocalPath.Replace(oldPath, newLocalPath);
                                cleanRemoteItem.RemotePath = GetRemoteFromLocalPath(cleanRemoteItem.LocalPath, false);
                                cleanRemoteItem.ItemStatus = ItemStatus.ExistsRemotelyNotLocally;
                                cleanRemoteList.Add(cleanRemoteItem.LocalPath.ToLower(), cleanRemoteItem);
                            }
                        }

                        // Remote-only nodes under the renamed node are removed before the subtree
                        // is marked local-only.
                        List<ProjectItemNode> removeList = new List<ProjectItemNode>();
                        foreach (string lp in nodeCache.Keys)
                        {
                            if (Functions.IsUnderNode(renamedNode, lp))
                            {
                                ProjectItemNode nd = NodeCache[lp];
                                if (nd.RemoteItem.ItemStatus == ItemStatus.ExistsRemotelyNotLocally)
                                {
                                    removeList.Add(nd);
                                }
                            }
                        }
                        foreach (ProjectItemNode nd in removeList)
                        {
                            RemoveRemoteOnlyItemNode(nd);
                        }
                        
                        // The renamed node and all its descendants become local-only, which also
                        // drops them from remoteNodes.
                        UpdateNodeStatusRecursive(renamedNode, ItemStatus.ExistsLocallyNotRemotely);

                        // The list displays in the order of the input collection, so it needs to be ordered by the file browser's rules,
                        // otherwise the "last level away" item will be last displayed
                        cleanRemoteList = SortList(cleanRemoteList);

                        // Each item is placed under the parent found from its own path, so the
                        // items are sorted first and parents are bound before their children.
                        BindVerifiedRemoteItems(renamedNode.Parent as ProjectItemNode, cleanRemoteList);
                        SolutionControl.SolutionTree.UpdateToChecked(renamedNode.Parent);
                    }
                    else
                    {
                        // rename operations that don't need to move the node (the first time) can penetrate down the tag
                        // structure.  So, it's the caller's job to change the node name only the first time, the second time
                        // both will want to rename everything under anyway
                        UpdateChildrenNewPath(oldPath, newLocalPath);
                        
                            
                        // when the parent exists, the node renamed in place needs to move itself
                        string newName = Path.GetFileName(newLocalPath);
                        // Once its paths are updated, the node is moved to its sorted place among
                        // its siblings.
                        ProjectItemNode parentNode = renamedNode.Parent as ProjectItemNode;
                        renamedNode.Text = newName;

                        // ensure the absolute index doesn't move, which weirdly happens when some expanded nodes
                        // get dragged to their alphabetical spot
                        int newIndex = Functions.GetNodeOrderIndex(parentNode, renamedNode);
                        // A result of Index + 1 means the node is already in place. When moving
                        // down, one is subtracted because removing the node shifts later siblings
                        // up: from index 2 to a computed 5, it is inserted at 4.
                        if (newIndex != renamedNode.Index + 1)
                        {
                            if (newIndex > renamedNode.Index)
                                newIndex--;

                            renamedNode.Text = newName;
                            renamedNode.Remove();
                            parentNode.Nodes.Insert(newIndex, renamedNode);
                            // Only the moved node is left selected.
                            SolutionControl.SolutionTree.ClearAllSelectedNodes();
                            SolutionControl.SolutionTree.SelectedNode = renamedNode;
                        }
                    }
                }

                #endregion

                #region localparent exists

                else
                {
                    // The existing node at the target path is marked as present on both sides,
                    // because the renamed remote path now leads into it.
                    ProjectItemNode parentNode = NodeCache[newLocalPath.ToLower()];
                    // when the local parent exists, the node is under the existing parent (i.e. has to move itself in tree)
                    // so its children need to rename themselves.  There are two cases here:  if the subnode exists locally and
                    // remotely, it's only the tag that needs to change
                    
                    // if the node isn't showing & doesn't exist locally, it would be a remote-only node.  However, since the relative
                    // path is leading down from this node and travelling right into an existing node, it's safe to make this 
                    // true before claiming this path and hiding the subnodes.

                    parentNode.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyAndRemotely;

                    foreach (ProjectItemNode child in renamedNode.Nodes)
                    {
                        // Each child's new path is the target folder plus the child's file name.
                        string newChildLocalPath = Path.Combine(newLocalPath, Path.GetFileName(child.LocalPath));
                        UpdateNodePlacementInTree(child, child.LocalPath, newChildLocalPath);
                        
                        if (nodeCache.ContainsKey(child.LocalPath.ToLower()))
                        {
                            child.Remove();
                            int idx = Functions.GetNodeOrderIndex(parentNode, child);
                            parentNode.Nodes.Insert(idx, child);
                        }
                    }
                    // The renamed node leaves the cache and the tree. The existing node stands for
                    // the path, and its RemoteItem is recorded in remoteNodes.
                    RemoveRemoteOnlyItemNode(renamedNode);
                    AddToRemoteItems(parentNode.RemoteItem);
                }

                #endregion
            }
            catch (Exception ex)
            {
                Functions.TraceError("Updating node placement", ex, true);
            }
            
        }

        /// <summary>
        /// Returns a new dictionary whose entries are added in PathSorter order, so that
        /// enumerating it yields that order. Keys are already lowercase, so the lowercased lookup
        /// finds them.
        /// </summary>
        private Dictionary<string, RemoteItem> SortList(Dictionary<string, RemoteItem> oldList)
        {
            List<string> keyList = new List<string>(oldList.Keys);
            PathSorter sorter = new PathSorter();
            keyList.Sort(sorter);
            Dictionary<string, RemoteItem> newList = new Dictionary<string, RemoteItem>();
            foreach (string s in keyList)
            {
                newList.Add(s, oldList[s.ToLower()]);
            }
            return newList;
        }
        
        /// <summary>
        /// Sets the status on a whole subtree and keeps remoteNodes in step. Becoming local-only
        /// removes the entry; leaving local-only adds one, which throws if it is already present.
        /// </summary>
        private void UpdateNodeStatusRecursive(ProjectItemNode node, ItemStatus itemStatus)
        {
            if (itemStatus == ItemStatus.ExistsLocallyNotRemotely && node.RemoteItem.ItemStatus != ItemStatus.ExistsLocallyNotRemotely)
                remoteNodes.Remove(node.RemoteItem.LocalPath.ToLower());

            if(itemStatus != ItemStatus.ExistsLocallyNotRemotely && node.RemoteItem.ItemStatus == ItemStatus.ExistsLocallyNotRemotely)
                remoteNodes.Add(node.RemoteItem.LocalPath.ToLower(), node.RemoteItem);

            node.RemoteItem.ItemStatus = itemStatus;

            foreach(ProjectItemNode n in node.Nodes)
            {
                UpdateNodeStatusRecursive(n, itemStatus);
            }
        }

        /// <summary>
        /// Rewrites the paths of every cached node under oldPath and then re-keys nodeCache and
        /// remoteNodes. Changes are collected first, because dictionary keys cannot be changed
        /// while the dictionary is enumerated. String.Replace is case-sensitive and replaces every
        /// occurrence, so oldPath must match the stored casing.
        /// </summary>
        private void UpdateChildrenNewPath(string oldPath, string newPath)
        {
            #region update in nodecache

            Dictionary<string, ProjectItemNode> newNodes = new Dictionary<string, ProjectItemNode>(); // store your changes, then commit
            
            // mass-comes-down-the-tree nodecache changes
            foreach (ProjectItemNode item in nodeCache.Values)
            {
                if (Functions.IsUnderNode(oldPath, item.LocalPath))
                {
                    string oldKey = item.LocalPath;
                    item.LocalPath = item.LocalPath.Replace(oldPath, newPath);
                    item.RemoteItem.LocalPath = item.LocalPath;
                    // Remote paths are rebuilt without the root.
                    item.RemoteItem.RemotePath = GetRemoteFromLocalPath(item.LocalPath, false);
                    if (item.ItemType == ProjectItemType.Directory)
                        item.DirectoryInfo = new DirectoryInfo(item.LocalPath);
                    
                    if(item.ItemType == ProjectItemType.File)
                        item.FileInfo = new FileInfo(item.LocalPath);

                    newNodes.Add(oldKey, item);
                }
            }
            foreach (KeyValuePair<string, ProjectItemNode> kvp in newNodes)
            {
                string newkey = kvp.Value.LocalPath.ToLower();
                // The old key is the lowercased old path. Add throws if the new path is already
                // cached.
                nodeCache.Remove(kvp.Key.ToLower());
                nodeCache.Add(newkey, kvp.Value);

                // A remoteNodes entry is moved to the new key but keeps the same RemoteItem
                // object.
                if(remoteNodes.ContainsKey(kvp.Key.ToLower()))
                {
                    RemoteItem ri = remoteNodes[kvp.Key.ToLower()];
                    remoteNodes.Remove(kvp.Key.ToLower());
                    remoteNodes.Add(kvp.Value.LocalPath.ToLower(), ri);
                }
            }

            #endregion
        }


        #endregion

        /// <summary>
        /// Hides the remote view from the root down, forgets every known remote item, and marks
        /// every cached node local-only, unverified and hidden. The next ShowRemoteView then
        /// fetches from the server again.
        /// </summary>
        internal void ClearRemoteNodesCompletely()
        {
            HideRemoteView(Root);
            remoteNodes.Clear();
            foreach (ProjectItemNode tn in nodeCache.Values)
            {
                tn.RemoteItem.ItemStatus = ItemStatus.ExistsLocallyNotRemotely;
                tn.RemoteItem.Verified = false;
                tn.RemoteItem.Visible = false;
            }
        }

        #endregion
    }
}
