// Stand-in for Visual Studio's automation model (EnvDTE): the solution folder's projects and their items,
// served to the package through Forwarder proxies of the EnvDTE interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;

namespace VisualStudio
{
    /// <summary>The DTE: the package's site and automation root (DTE2, and the OLE and System service provider).</summary>
    internal sealed class DteObject : System.IServiceProvider
    {
        private readonly Ide ide;
        private readonly Events events;

        internal DteObject(Ide ide)
        {
            this.ide = ide;
            this.Proxy = Forwarder.Wrap<DTE2>(this, typeof(_DTE), typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider));
            this.SolutionEvents = new SolutionEventsObject();
            this.events = Forwarder.Wrap<Events>(new EventsObject(this.SolutionEvents.Proxy));
        }

        internal DTE2 Proxy { get; }
        internal SolutionEventsObject SolutionEvents { get; }

        public Solution Solution { get { return this.ide.Solution.Proxy; } }
        public Events Events { get { return this.events; } }
        public DTE Application { get { return this.Proxy; } }

        public void ExecuteCommand(string commandName, string commandArgs)
        {
            this.ide.ExecuteCommand(commandName, commandArgs);
        }

        public object GetService(Type serviceType)
        {
            return this.ide.GetService(serviceType);
        }

        /// <summary>OLE IServiceProvider.QueryService: the service whose guid is <paramref name="guidService"/>.</summary>
        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object service = this.ide.GetService(guidService);
            // riid is ignored here, so the object's IUnknown pointer is handed back whatever
            // interface was asked for, whereas OLE QueryService returns the interface that riid
            // names.
            ppvObject = service == null ? IntPtr.Zero : System.Runtime.InteropServices.Marshal.GetIUnknownForObject(service);
            return service == null ? unchecked((int)0x80004002) : 0;
        }
    }

    internal sealed class EventsObject
    {
        /// <summary>
        /// Only SolutionEvents is offered in this stub, while Visual Studio's Events object also
        /// reaches build, document, window and other event objects.
        /// </summary>
        private readonly SolutionEvents solutionEvents;
        internal EventsObject(SolutionEvents solutionEvents) { this.solutionEvents = solutionEvents; }
        public SolutionEvents SolutionEvents { get { return this.solutionEvents; } }
    }

    /// <summary>Solution events: Opened after the solution loaded, ProjectAdded for a new project folder.</summary>
    public sealed class SolutionEventsObject
    {
        internal SolutionEventsObject() { this.Proxy = Forwarder.Wrap<SolutionEvents>(this); }
        internal SolutionEvents Proxy { get; }
        /// <summary>
        /// Only Opened and ProjectAdded exist in this stub, while Visual Studio's SolutionEvents
        /// also raises events for closing the solution and for removing or renaming projects.
        /// </summary>
        public event _dispSolutionEvents_OpenedEventHandler Opened;
        public event _dispSolutionEvents_ProjectAddedEventHandler ProjectAdded;
        internal void RaiseOpened() { this.Opened?.Invoke(); }
        internal void RaiseProjectAdded(Project project) { this.ProjectAdded?.Invoke(project); }
    }

    /// <summary>The solution: the folder, each sub-folder a project (none until it is opened).</summary>
    internal sealed class SolutionObject
    {
        private bool open;

        internal SolutionObject(string folder)
        {
            this.Folder = folder;
            this.Proxy = Forwarder.Wrap<Solution>(this, typeof(_Solution));
            this.ProjectsProxy = Forwarder.Wrap<Projects>(new Collection<ProjectObject, Project>(() => this.ProjectList, p => p.Proxy, p => p.Name));
        }

        internal string Folder { get; }
        internal Solution Proxy { get; }
        internal Projects ProjectsProxy { get; }
        internal List<ProjectObject> ProjectList { get; } = new List<ProjectObject>();

        /// <summary>Loads a project for each sub-folder.</summary>
        internal void Open()
        {
            foreach (string dir in Directory.GetDirectories(this.Folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                this.ProjectList.Add(new ProjectObject(dir));
            this.open = true;
        }

        public Projects Projects { get { return this.ProjectsProxy; } }
        public string FullName { get { return this.open ? Path.Combine(this.Folder, Path.GetFileName(this.Folder) + ".sln") : ""; } }
    }

    /// <summary>
    /// A project folder: a web application project if it holds a *.csproj ("WebApplication" extender),
    /// otherwise a file-system web site (Object is a VSWebSite, WebSiteType 0).
    /// </summary>
    internal sealed class ProjectObject
    {
        private readonly List<PropertyObject> properties = new List<PropertyObject>();

        internal ProjectObject(string folder)
        {
            this.Folder = folder;
            this.ProjectFile = Directory.GetFiles(folder, "*.csproj").FirstOrDefault();
            this.Proxy = Forwarder.Wrap<Project>(this);
            this.properties.Add(new PropertyObject("FullPath", folder + Path.DirectorySeparatorChar));
            if (this.IsWebSite)
                this.properties.Add(new PropertyObject("WebSiteType", 0));
            else
                this.properties.Add(new PropertyObject("FileName", Path.GetFileName(this.ProjectFile)));
            this.properties.Add(new PropertyObject("LocalPath", folder + Path.DirectorySeparatorChar));
        }

        internal string Folder { get; }
        internal string ProjectFile { get; }
        internal bool IsWebSite { get { return this.ProjectFile == null; } }
        internal Project Proxy { get; }

        public string Name { get { return Path.GetFileName(this.Folder); } }
        /// <summary>
        /// A web application project gives null here, unlike Visual Studio, where the Object of a
        /// C# project is its VSLangProj VSProject.
        /// </summary>
        public object Object { get { return this.IsWebSite ? new WebSiteObject() : null; } }
        public object ExtenderNames { get { return this.IsWebSite ? new object[0] : new object[] { "WebApplication" }; } }
        public Properties Properties
        {
            get { return Forwarder.Wrap<Properties>(new Collection<PropertyObject, Property>(() => this.properties, p => p.Proxy, p => p.Name)); }
        }
        public ProjectItems ProjectItems { get { return ProjectItemObject.ItemsOf(this.Folder); } }
    }

    /// <summary>
    /// This class is empty in this stub, while Visual Studio's VSWebSite object exposes the site's
    /// Project, References and other members.
    /// </summary>
    internal sealed class WebSiteObject : VsWebSite.VSWebSite
    {
    }

    internal sealed class PropertyObject
    {
        internal PropertyObject(string name, object value)
        {
            this.Name = name;
            this.Value = value;
            this.Proxy = Forwarder.Wrap<Property>(this);
        }

        internal Property Proxy { get; }
        public string Name { get; }
        public object Value { get; set; }
    }

    /// <summary>A file or folder of a project, read from disk when asked.</summary>
    internal sealed class ProjectItemObject
    {
        private readonly string path;

        private ProjectItemObject(string path)
        {
            this.path = path;
        }

        /// <summary>The items of folder <paramref name="folder"/>: its sub-folders, then its files (none for a file).</summary>
        internal static ProjectItems ItemsOf(string folder)
        {
            Func<IList<ProjectItemObject>> list = () => !Directory.Exists(folder) ? new List<ProjectItemObject>() : Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .Concat(Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                .Select(p => new ProjectItemObject(p)).ToList();
            return Forwarder.Wrap<ProjectItems>(new Collection<ProjectItemObject, ProjectItem>(list, i => Forwarder.Wrap<ProjectItem>(i), i => i.Name));
        }

        private bool IsFolder { get { return Directory.Exists(this.path); } }

        public string Name { get { return Path.GetFileName(this.path); } }
        public string get_FileNames(short index) { return this.IsFolder ? this.path + Path.DirectorySeparatorChar : this.path; }
        public short FileCount { get { return 1; } }
        public ProjectItems ProjectItems { get { return ItemsOf(this.path); } }
    }

    /// <summary>An automation collection (Projects, Properties, ProjectItems): Item by 1-based index or name, Count, enumeration.</summary>
    internal sealed class Collection<T, TProxy>
    {
        private readonly Func<IList<T>> items;
        private readonly Func<T, TProxy> proxy;
        private readonly Func<T, string> name;

        internal Collection(Func<IList<T>> items, Func<T, TProxy> proxy, Func<T, string> name)
        {
            this.items = items;
            this.proxy = proxy;
            this.name = name;
        }

        public int Count { get { return this.items().Count; } }

        public TProxy Item(object index)
        {
            IList<T> list = this.items();
            if (index is int)
                return this.proxy(list[(int)index - 1]);
            return this.proxy(list.First(i => string.Equals(this.name(i), (string)index, StringComparison.OrdinalIgnoreCase)));
        }

        public IEnumerator GetEnumerator()
        {
            return this.items().Select(this.proxy).ToList().GetEnumerator();
        }
    }
}
