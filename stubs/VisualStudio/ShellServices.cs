// Stand-in for the Visual Studio shell services the package asks its site for: IVsUIShell, IVsWindowFrame,
// IVsOutputWindow(Pane), IVsSolution, IVsHierarchy/IVsProject, IVsMonitorSelection and
// IVsTrackProjectDocuments2; each a plain class served through a Forwarder proxy.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    /// <summary>
    /// Shell services that the test host's Ide and main window back. Each class is wrapped by
    /// Forwarder.Wrap into the interface the package asks for. Frames and output panes are kept in
    /// dictionaries keyed by GUID, and the Raise methods let the host push selection and
    /// project-document events to the advised sinks.
    /// </summary>
    internal static class HResult
    {
        internal const int S_OK = 0;
        internal const int S_FALSE = 1;
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const uint VSITEMID_ROOT = 0xFFFFFFFE;
    }

    /// <summary>IVsUIShell: tool windows (created and docked in the main window), the Output frame, context menus.</summary>
    internal sealed class UIShellObject
    {
        private readonly Ide ide;
        private readonly Dictionary<Guid, IVsWindowFrame> frames = new Dictionary<Guid, IVsWindowFrame>();

        internal UIShellObject(Ide ide)
        {
            this.ide = ide;
            this.frames[new Guid(EnvDTE.Constants.vsWindowKindOutput)] = Forwarder.Wrap<IVsWindowFrame>(new WindowFrameObject(ide.Window, ide.Window.OutputPanel));
        }

        public int FindToolWindow(uint grfFTW, ref Guid rguidPersistenceSlot, out IVsWindowFrame ppWindowFrame)
        {
            // grfFTW is ignored in this stub, so a force-create flag creates nothing and an
            // unknown slot gives a null frame. In Visual Studio, FTW_fForceCreate creates the
            // registered tool window.
            this.frames.TryGetValue(rguidPersistenceSlot, out ppWindowFrame);
            return HResult.S_OK;
        }

        /// <summary>Docks the pane's Window in the main window at once (its handle is created) and returns its frame.</summary>
        public int CreateToolWindow(uint grfCTW, uint dwToolWindowId, object punkTool, ref Guid rclsidTool, ref Guid rguidPersistenceSlot,
            ref Guid rguidAutoActivate, Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp, string pszCaption, int[] pfDefaultPosition,
            out IVsWindowFrame ppWindowFrame)
        {
            ToolWindowPane pane = (ToolWindowPane)punkTool;
            Panel panel = this.ide.Window.DockToolWindow(pane);
            ppWindowFrame = Forwarder.Wrap<IVsWindowFrame>(new WindowFrameObject(this.ide.Window, panel));
            this.frames[rguidPersistenceSlot] = ppWindowFrame;
            return HResult.S_OK;
        }

        /// <summary>Shows the command table's context menu <paramref name="nMenuId"/> of group <paramref name="rclsidActive"/> at a screen point.</summary>
        public int ShowContextMenu(uint dwCompRole, ref Guid rclsidActive, int nMenuId, POINTS[] pos, IOleCommandTarget pCmdTrgtActive)
        {
            // dwCompRole and pCmdTrgtActive are ignored in this stub. In Visual Studio, the menu's
            // commands are routed to the command target that is passed in.
            this.ide.Window.ShowContextMenu(new CommandID(rclsidActive, nMenuId), new Point(pos[0].x, pos[0].y));
            return HResult.S_OK;
        }
    }

    /// <summary>IVsWindowFrame of a docked window (a panel of the main window).</summary>
    internal sealed class WindowFrameObject
    {
        private readonly MainWindow window;
        private readonly Control panel;

        internal WindowFrameObject(MainWindow window, Control panel)
        {
            this.window = window;
            this.panel = panel;
        }

        public int Show() { this.window.UI(() => this.window.ShowPanel(this.panel, true)); return HResult.S_OK; }
        public int Hide() { this.window.UI(() => this.window.ShowPanel(this.panel, false)); return HResult.S_OK; }
        public int IsVisible() { return this.window.UI(() => this.window.IsPanelShown(this.panel)) ? HResult.S_OK : HResult.S_FALSE; }

        public int IsOnScreen(out int pfOnScreen)
        {
            pfOnScreen = this.IsVisible() == HResult.S_OK ? 1 : 0;
            return HResult.S_OK;
        }
    }

    /// <summary>IVsOutputWindow: panes writing into the main window's Output pane.</summary>
    internal sealed class OutputWindowObject
    {
        private readonly MainWindow window;
        private readonly Dictionary<Guid, IVsOutputWindowPane> panes = new Dictionary<Guid, IVsOutputWindowPane>();

        internal OutputWindowObject(MainWindow window) { this.window = window; }

        public int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution)
        {
            // pszPaneName, fInitVisible and fClearWithSolution are ignored, so every pane created
            // here writes into the one Output panel. Visual Studio gives each GUID its own named
            // pane.
            if (!this.panes.ContainsKey(rguidPane))
                this.panes[rguidPane] = Forwarder.Wrap<IVsOutputWindowPane>(new OutputPaneObject(this.window));
            return HResult.S_OK;
        }

        public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane)
        {
            return this.panes.TryGetValue(rguidPane, out ppPane) ? HResult.S_OK : HResult.E_FAIL;
        }
    }

    /// <summary>IVsOutputWindowPane: OutputString appends to the Output pane (from any thread).</summary>
    internal sealed class OutputPaneObject
    {
        private readonly MainWindow window;

        internal OutputPaneObject(MainWindow window)
        {
            this.window = window;
        }

        public int OutputString(string pszOutputString) { this.window.AppendOutput(pszOutputString); return HResult.S_OK; }
        public int Activate() { this.window.UI(() => this.window.ShowPanel(this.window.OutputPanel, true)); return HResult.S_OK; }
        public int Hide() { this.window.UI(() => this.window.ShowPanel(this.window.OutputPanel, false)); return HResult.S_OK; }
    }

    /// <summary>IVsSolution: enumerates the projects' hierarchies.</summary>
    internal sealed class VsSolutionObject
    {
        private readonly Ide ide;

        internal VsSolutionObject(Ide ide) { this.ide = ide; }

        public int GetProjectEnum(uint grfEnumFlags, ref Guid rguidEnumOnlyThisType, out IEnumHierarchies ppenum)
        {
            // grfEnumFlags and rguidEnumOnlyThisType are ignored in this stub, so every hierarchy
            // the Ide holds is listed. Visual Studio filters by these arguments.
            ppenum = Forwarder.Wrap<IEnumHierarchies>(new EnumHierarchiesObject(this.ide.Hierarchies.Select(h => h.Proxy).ToList()));
            return HResult.S_OK;
        }
    }

    internal sealed class EnumHierarchiesObject
    {
        private readonly List<IVsHierarchy> items;
        private int next;

        internal EnumHierarchiesObject(List<IVsHierarchy> items) { this.items = items; }

        public int Next(uint celt, IVsHierarchy[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;
            while (pceltFetched < celt && this.next < this.items.Count)
                rgelt[pceltFetched++] = this.items[this.next++];
            return pceltFetched == celt ? HResult.S_OK : HResult.S_FALSE;
        }
    }

    /// <summary>
    /// IVsHierarchy/IVsProject of a project folder (or of the solution folder): item ids stand for paths
    /// below it; the canonical name of an item is its full path.
    /// </summary>
    internal sealed class HierarchyObject
    {
        private readonly List<string> paths = new List<string>();

        internal HierarchyObject(string root, ProjectObject project)
        {
            this.Root = root;
            this.Project = project;
            this.Proxy = Forwarder.Wrap<IVsHierarchy>(this, typeof(IVsProject), typeof(IVsUIHierarchy));
        }

        internal string Root { get; }
        internal ProjectObject Project { get; }
        internal IVsHierarchy Proxy { get; }

        /// <summary>The item id of <paramref name="path"/> (the root's is VSITEMID_ROOT).</summary>
        internal uint ItemId(string path)
        {
            if (string.Equals(path, this.Root, StringComparison.OrdinalIgnoreCase))
                return HResult.VSITEMID_ROOT;
            int i = this.paths.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                this.paths.Add(path);
                i = this.paths.Count - 1;
            }
            return (uint)i + 1;
        }

        private string PathOf(uint itemid)
        {
            return itemid == HResult.VSITEMID_ROOT ? this.Root : this.paths[(int)itemid - 1];
        }

        public int GetCanonicalName(uint itemid, out string pbstrName)
        {
            pbstrName = this.PathOf(itemid);
            return HResult.S_OK;
        }

        /// <summary>Name/Caption/SaveName (the file name) and, for a project root, ExtObject (its EnvDTE.Project).</summary>
        public int GetProperty(uint itemid, int propid, out object pvar)
        {
            switch ((__VSHPROPID)propid)
            {
                case __VSHPROPID.VSHPROPID_Name:
                case __VSHPROPID.VSHPROPID_Caption:
                case __VSHPROPID.VSHPROPID_SaveName:
                    pvar = Path.GetFileName(this.PathOf(itemid));
                    return HResult.S_OK;
                case __VSHPROPID.VSHPROPID_ExtObject:
                    pvar = itemid == HResult.VSITEMID_ROOT && this.Project != null ? this.Project.Proxy : null;
                    return pvar == null ? HResult.E_FAIL : HResult.S_OK;
                default:
                    pvar = null;
                    return HResult.E_FAIL;
            }
        }
    }

    /// <summary>IVsMonitorSelection: tells the advised sinks when the Solution Explorer selection changes.</summary>
    internal sealed class MonitorSelectionObject
    {
        private readonly Dictionary<uint, IVsSelectionEvents> sinks = new Dictionary<uint, IVsSelectionEvents>();
        private uint cookies;
        private IVsHierarchy current;
        private uint currentId;

        public int AdviseSelectionEvents(IVsSelectionEvents pSink, out uint pdwCookie)
        {
            pdwCookie = ++this.cookies;
            this.sinks[pdwCookie] = pSink;
            return HResult.S_OK;
        }

        public int UnadviseSelectionEvents(uint dwCookie)
        {
            this.sinks.Remove(dwCookie);
            return HResult.S_OK;
        }

        internal void Raise(IVsHierarchy hierarchy, uint itemid)
        {
            IVsHierarchy old = this.current;
            uint oldId = this.currentId;
            this.current = hierarchy;
            this.currentId = itemid;
            foreach (IVsSelectionEvents sink in this.sinks.Values.ToList())
                sink.OnSelectionChanged(old, oldId, null, null, hierarchy, itemid, null, null);
        }
    }

    /// <summary>IVsTrackProjectDocuments2: tells the advised sinks after files or folders of a project were added, removed or renamed.</summary>
    internal sealed class TrackProjectDocumentsObject
    {
        private readonly Dictionary<uint, IVsTrackProjectDocumentsEvents2> sinks = new Dictionary<uint, IVsTrackProjectDocumentsEvents2>();
        private uint cookies;

        public int AdviseTrackProjectDocumentsEvents(IVsTrackProjectDocumentsEvents2 pEventSink, out uint pdwCookie)
        {
            pdwCookie = ++this.cookies;
            this.sinks[pdwCookie] = pEventSink;
            return HResult.S_OK;
        }

        public int UnadviseTrackProjectDocumentsEvents(uint dwCookie)
        {
            this.sinks.Remove(dwCookie);
            return HResult.S_OK;
        }

        internal void RaiseAdded(HierarchyObject project, string path, bool directory)
        {
            IVsProject[] projects = { (IVsProject)project.Proxy };
            int[] first = { 0 };
            foreach (IVsTrackProjectDocumentsEvents2 sink in this.sinks.Values.ToList())
            {
                if (directory)
                    sink.OnAfterAddDirectoriesEx(1, 1, projects, first, new[] { path }, new[] { VSADDDIRECTORYFLAGS.VSADDDIRECTORYFLAGS_NoFlags });
                else
                    sink.OnAfterAddFilesEx(1, 1, projects, first, new[] { path }, new[] { VSADDFILEFLAGS.VSADDFILEFLAGS_NoFlags });
            }
        }

        internal void RaiseRemoved(HierarchyObject project, string path, bool directory)
        {
            IVsProject[] projects = { (IVsProject)project.Proxy };
            int[] first = { 0 };
            foreach (IVsTrackProjectDocumentsEvents2 sink in this.sinks.Values.ToList())
            {
                if (directory)
                    sink.OnAfterRemoveDirectories(1, 1, projects, first, new[] { path }, new[] { VSREMOVEDIRECTORYFLAGS.VSREMOVEDIRECTORYFLAGS_NoFlags });
                else
                    sink.OnAfterRemoveFiles(1, 1, projects, first, new[] { path }, new[] { VSREMOVEFILEFLAGS.VSREMOVEFILEFLAGS_NoFlags });
            }
        }

        internal void RaiseRenamed(HierarchyObject project, string oldPath, string newPath, bool directory)
        {
            IVsProject[] projects = { (IVsProject)project.Proxy };
            int[] first = { 0 };
            foreach (IVsTrackProjectDocumentsEvents2 sink in this.sinks.Values.ToList())
            {
                if (directory)
                    sink.OnAfterRenameDirectories(1, 1, projects, first, new[] { oldPath }, new[] { newPath }, new[] { VSRENAMEDIRECTORYFLAGS.VSRENAMEDIRECTORYFLAGS_NoFlags });
                else
                    sink.OnAfterRenameFiles(1, 1, projects, first, new[] { oldPath }, new[] { newPath }, new[] { VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags });
            }
        }
    }
}
