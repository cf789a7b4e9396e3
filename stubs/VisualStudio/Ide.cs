// Stand-in for Visual Studio itself: the IDE behind the main window. It loads the package the way Visual
// Studio does (finds the Package subclass in Dispatch.dll, creates it, IVsPackage.SetSite), opens the folder
// as a solution, serves the shell services and raises the solution and project-document events.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    /// <summary>
    /// Hosts the package the way Visual Studio would, for a folder opened as a solution. The
    /// constructor builds the command table, solution model and main window, and registers the
    /// shell services under each interface and service type. Load must then run once to create and
    /// site the package and open the projects. After that, file-system watchers, marshalled to the
    /// window's thread, turn folder changes into new projects and into project-document add, remove
    /// and rename events. Shutdown asks the package to close and, if it agrees, disposes the
    /// watchers and the timer.
    /// </summary>
    internal sealed class Ide
    {
        private static bool exceptionHandlerSet;
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private readonly HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Assembly packageAssembly;
        private readonly Timer pendingTimer = new Timer { Interval = 100 };
        private HierarchyObject pendingProject;
        private string pendingCreated;

        /// <summary>Creates the main window and the services for the solution folder <paramref name="folder"/> (on the UI thread).</summary>
        internal Ide(string folder)
        {
            if (!exceptionHandlerSet)
            {
                // Errors of the package's UI handlers are reported, as Visual Studio does, not fatal.
                System.Windows.Forms.Application.ThreadException += (s, e) => Console.Error.WriteLine("Unhandled exception: " + e.Exception);
                exceptionHandlerSet = true;
            }
            this.packageAssembly = Assembly.Load("Dispatch");
            string vsct = Path.Combine(Path.GetDirectoryName(this.packageAssembly.Location), "Dispatch.vsct");
            this.Table = new CommandTable(File.Exists(vsct) ? vsct : Path.Combine(Path.GetDirectoryName(typeof(Ide).Assembly.Location), "Dispatch.vsct"));
            this.Solution = new SolutionObject(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));
            this.SolutionHierarchy = new HierarchyObject(this.Solution.Folder, null);
            this.Window = new MainWindow(this);
            this.Dte = new DteObject(this);
            this.Selection = new MonitorSelectionObject();
            this.Tracker = new TrackProjectDocumentsObject();
            this.pendingTimer.Tick += delegate { this.FlushCreated(); };

            this.AddService(this.Dte.Proxy, typeof(DTE), typeof(DTE2), typeof(_DTE), typeof(SDTE));
            this.AddService(Forwarder.Wrap<IVsUIShell>(new UIShellObject(this)), typeof(IVsUIShell), typeof(SVsUIShell));
            this.AddService(Forwarder.Wrap<IVsOutputWindow>(new OutputWindowObject(this.Window)), typeof(IVsOutputWindow), typeof(SVsOutputWindow));
            this.AddService(Forwarder.Wrap<IVsSolution>(new VsSolutionObject(this)), typeof(IVsSolution), typeof(SVsSolution));
            this.AddService(Forwarder.Wrap<IVsMonitorSelection>(this.Selection), typeof(IVsMonitorSelection), typeof(SVsShellMonitorSelection));
            this.AddService(Forwarder.Wrap<IVsTrackProjectDocuments2>(this.Tracker), typeof(IVsTrackProjectDocuments2), typeof(SVsTrackProjectDocuments));
        }

        internal MainWindow Window { get; }
        internal CommandTable Table { get; }
        internal DteObject Dte { get; }
        internal SolutionObject Solution { get; }
        internal HierarchyObject SolutionHierarchy { get; }
        internal List<HierarchyObject> Hierarchies { get; } = new List<HierarchyObject>();
        internal MonitorSelectionObject Selection { get; }
        internal TrackProjectDocumentsObject Tracker { get; }
        internal Package Package { get; private set; }

        /// <summary>The package's command service (null before the package is sited).</summary>
        internal IMenuCommandService Commands
        {
            get { return this.Package == null ? null : (IMenuCommandService)((System.IServiceProvider)this.Package).GetService(typeof(IMenuCommandService)); }
        }

        private void AddService(object service, params Type[] types)
        {
            foreach (Type t in types)
                this.services[t] = service;
        }

        /// <summary>
        /// Only the services registered in the constructor are served; any other type gives null,
        /// whereas Visual Studio serves many more.
        /// </summary>
        internal object GetService(Type serviceType)
        {
            object service;
            this.services.TryGetValue(serviceType, out service);
            return service;
        }

        internal object GetService(Guid serviceGuid)
        {
            // A guid lookup scans the registered types and returns the first match, so an
            // unregistered guid gives null.
            return this.services.Where(s => s.Key.GUID == serviceGuid).Select(s => s.Value).FirstOrDefault();
        }

        /// <summary>Loads and sites the package, opens the solution and raises SolutionEvents.Opened.</summary>
        internal void Load()
        {
            Type[] types;
            try
            {
                types = this.packageAssembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            Type packageType = types.First(t => typeof(Package).IsAssignableFrom(t) && !t.IsAbstract);
            this.Package = (Package)Activator.CreateInstance(packageType);
            ((IVsPackage)this.Package).SetSite((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)this.Dte.Proxy);

            this.Solution.Open();
            foreach (ProjectObject project in this.Solution.ProjectList)
                this.AddProject(project);
            this.Window.LoadSolutionTree();
            FileSystemWatcher solutionWatcher = new FileSystemWatcher(this.Solution.Folder)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                SynchronizingObject = this.Window,
            };
            solutionWatcher.Created += (s, e) => this.ProjectFolderCreated(e.FullPath);
            solutionWatcher.EnableRaisingEvents = true;
            this.watchers.Add(solutionWatcher);
            this.Window.RefreshCommands();
            this.Dte.SolutionEvents.RaiseOpened();
        }

        #region Projects and their files
        /// <summary>
        /// Each project folder gets its own recursive watcher, and all its subfolders are recorded
        /// in the folder set. ItemRemoved relies on that set, because a deleted path can no longer
        /// be checked on disk.
        /// </summary>
        private HierarchyObject AddProject(ProjectObject project)
        {
            HierarchyObject hierarchy = new HierarchyObject(project.Folder, project);
            this.Hierarchies.Add(hierarchy);
            this.folders.UnionWith(Directory.GetDirectories(project.Folder, "*", SearchOption.AllDirectories));
            FileSystemWatcher watcher = new FileSystemWatcher(project.Folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                SynchronizingObject = this.Window,
            };
            watcher.Created += (s, e) => this.ItemCreated(hierarchy, e.FullPath);
            watcher.Deleted += (s, e) => this.ItemDeleted(hierarchy, e.FullPath);
            watcher.Renamed += (s, e) => this.ItemRenamed(hierarchy, e.OldFullPath, e.FullPath);
            watcher.EnableRaisingEvents = true;
            this.watchers.Add(watcher);
            return hierarchy;
        }

        private void ProjectFolderCreated(string path)
        {
            if (!Directory.Exists(path) || this.Hierarchies.Any(h => string.Equals(h.Root, path, StringComparison.OrdinalIgnoreCase)))
                return;
            ProjectObject project = new ProjectObject(path);
            this.Solution.ProjectList.Add(project);
            this.Window.AddProjectNode(this.AddProject(project));
            this.Dte.SolutionEvents.RaiseProjectAdded(project.Proxy);
        }

        // Mono's watcher reports a rename as Created (new name) then Deleted (old name): a creation is held
        // back briefly, and a deletion in the same folder right after it is taken as that rename.
        private void ItemCreated(HierarchyObject project, string path)
        {
            this.FlushCreated();
            this.pendingProject = project;
            this.pendingCreated = path;
            this.pendingTimer.Start();
        }

        private void ItemDeleted(HierarchyObject project, string path)
        {
            string created = this.pendingCreated;
            // A creation followed by a deletion in the same folder of the same project within the
            // 100 ms timer is taken as a rename. For example, a Created event for a/new.txt then a
            // Deleted event for a/old.txt raises one rename from old.txt to new.txt.
            if (created != null && this.pendingProject == project && Path.GetDirectoryName(created) == Path.GetDirectoryName(path))
            {
                this.pendingCreated = null;
                this.pendingTimer.Stop();
                this.ItemRenamed(project, path, created);
                return;
            }
            this.FlushCreated();
            this.ItemRemoved(project, path);
        }

        private void FlushCreated()
        {
            this.pendingTimer.Stop();
            string created = this.pendingCreated;
            this.pendingCreated = null;
            if (created != null)
                this.ItemAdded(this.pendingProject, created);
        }

        private void ItemAdded(HierarchyObject project, string path)
        {
            bool directory = Directory.Exists(path);
            if (directory)
                this.folders.Add(path);
            this.Window.RefreshProject(project);
            this.Tracker.RaiseAdded(project, path, directory);
        }

        private void ItemRemoved(HierarchyObject project, string path)
        {
            bool directory = this.folders.Remove(path);
            this.Window.RefreshProject(project);
            this.Tracker.RaiseRemoved(project, path, directory);
        }

        private void ItemRenamed(HierarchyObject project, string oldPath, string newPath)
        {
            bool directory = Directory.Exists(newPath);
            if (directory)
            {
                this.folders.Remove(oldPath);
                this.folders.Add(newPath);
            }
            this.Window.RefreshProject(project);
            this.Tracker.RaiseRenamed(project, oldPath, newPath, directory);
        }
        #endregion

        #region Commands
        /// <summary>DTE.ExecuteCommand: "View.SolutionExplorer" and "Tools.Options" (with an options page guid).</summary>
        internal void ExecuteCommand(string name, string args)
        {
            // Only these two command names are known, unlike Visual Studio, which runs many more.
            switch (name)
            {
                case "View.SolutionExplorer":
                    this.Window.UI(this.Window.FocusSolutionExplorer);
                    break;
                case "Tools.Options":
                    this.Window.UI(() => this.ShowOptions(args));
                    break;
                default:
                    throw new COMException("Command \"" + name + "\" is not valid.", unchecked((int)0x80070057));
            }
        }

        /// <summary>Shows the package's options page (ProvideOptionPage) whose guid is <paramref name="pageGuid"/> in a property grid.</summary>
        private void ShowOptions(string pageGuid)
        {
            // An empty guid takes the first registered options page.
            ProvideOptionPageAttribute registration = this.Package.GetType().GetCustomAttributes(typeof(ProvideOptionPageAttribute), true)
                .Cast<ProvideOptionPageAttribute>()
                .FirstOrDefault(a => string.IsNullOrEmpty(pageGuid) || a.PageType.GUID == new Guid(pageGuid));
            if (registration == null)
                return;
            DialogPage page = this.Package.GetDialogPage(registration.PageType);
            page.LoadSettingsFromStorage();
            using (Form dialog = new Form())
            {
                dialog.Name = "ToolsOptions";
                dialog.Text = "Options - " + registration.CategoryName + " - " + registration.PageName;
                dialog.Size = new System.Drawing.Size(520, 480);
                dialog.StartPosition = FormStartPosition.CenterParent;
                PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = page };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                dialog.Controls.Add(grid);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this.Window) == DialogResult.OK)
                    page.SaveSettingsToStorage();
            }
        }
        #endregion

        /// <summary>Asks the package whether it can close; if so closes it and stops watching. Returns false if it refused.</summary>
        internal bool Shutdown()
        {
            if (this.Package != null)
            {
                int canClose;
                ((IVsPackage)this.Package).QueryClose(out canClose);
                if (canClose == 0)
                    return false;
                try
                {
                    ((IVsPackage)this.Package).Close();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Closing the package: " + e);
                }
            }
            foreach (FileSystemWatcher watcher in this.watchers)
                watcher.Dispose();
            this.pendingTimer.Dispose();
            return true;
        }
    }
}
