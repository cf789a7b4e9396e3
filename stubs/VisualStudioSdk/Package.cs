// Stand-in for the managed package framework's Package (Microsoft.VisualStudio.Shell.15.0), whose served
// build cannot run under Mono (its SetSite needs WPF): only what DispatchPackage and the host call.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// Base of a package: sited by the shell through <see cref="IVsPackage.SetSite"/>, serves its own
    /// <see cref="IMenuCommandService"/> and hands other service requests on to the site.
    /// </summary>
    public abstract class Package : IVsPackage, System.IServiceProvider
    {
        private IOleServiceProvider site;
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private readonly Dictionary<Type, ToolWindowPane> toolWindows = new Dictionary<Type, ToolWindowPane>();
        private readonly Dictionary<Type, DialogPage> dialogPages = new Dictionary<Type, DialogPage>();
        private bool zombied;

        #region IVsPackage
        /// <summary>Stores the site, registers the package's command service, then calls <see cref="Initialize"/>.</summary>
        int IVsPackage.SetSite(IOleServiceProvider psp)
        {
            this.site = psp;
            if (psp != null)
            {
                OleMenuCommandService mcs = new OleMenuCommandService(this);
                this.services[typeof(IMenuCommandService)] = mcs;
                this.services[typeof(OleMenuCommandService)] = mcs;
                this.Initialize();
            }
            return VSConstants.S_OK;
        }

        int IVsPackage.QueryClose(out int pfCanClose)
        {
            bool canClose;
            int hr = this.QueryClose(out canClose);
            pfCanClose = canClose ? 1 : 0;
            return hr;
        }

        /// <summary>Closes the package's tool windows and zombies the package.</summary>
        int IVsPackage.Close()
        {
            this.zombied = true;
            foreach (ToolWindowPane pane in this.toolWindows.Values)
            {
                pane.OnClose();
                pane.Dispose();
            }
            this.toolWindows.Clear();
            return VSConstants.S_OK;
        }

        int IVsPackage.GetAutomationObject(string pszPropName, out object ppDisp)
        {
            ppDisp = null;
            return VSConstants.E_NOTIMPL;
        }

        int IVsPackage.CreateTool(ref Guid rguidPersistenceSlot)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsPackage.ResetDefaults(uint grfFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsPackage.GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage)
        {
            return VSConstants.E_NOTIMPL;
        }
        #endregion

        /// <summary>Called once the package is sited.</summary>
        protected virtual void Initialize()
        {
        }

        /// <summary>Asked by the shell before it closes; the base always allows closing.</summary>
        protected virtual int QueryClose(out bool canClose)
        {
            canClose = true;
            return VSConstants.S_OK;
        }

        /// <summary>True once the shell has closed the package.</summary>
        public bool Zombied
        {
            get { return this.zombied; }
        }

        /// <summary>The package's own services first, then the site's.</summary>
        protected object GetService(Type serviceType)
        {
            object service;
            if (this.services.TryGetValue(serviceType, out service))
                return service;
            if (this.site == null)
                return null;
            System.IServiceProvider sp = this.site as System.IServiceProvider;
            if (sp != null)
                return sp.GetService(serviceType);
            return ServiceProvider.QueryService(this.site, serviceType);
        }

        object System.IServiceProvider.GetService(Type serviceType)
        {
            return this.GetService(serviceType);
        }

        /// <summary>
        /// Returns the package's tool window of type <paramref name="toolWindowType"/>; with
        /// <paramref name="create"/> it is created once, framed by the shell and told it was created.
        /// </summary>
        public ToolWindowPane FindToolWindow(Type toolWindowType, int id, bool create)
        {
            ToolWindowPane pane;
            if (this.toolWindows.TryGetValue(toolWindowType, out pane) || !create)
                return pane;

            pane = (ToolWindowPane)Activator.CreateInstance(toolWindowType);
            pane.Package = this;
            this.toolWindows[toolWindowType] = pane;

            IVsUIShell shell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
            Guid empty = Guid.Empty;
            Guid slot = toolWindowType.GUID;
            IVsWindowFrame frame;
            ErrorHandler.ThrowOnFailure(shell.CreateToolWindow(0, (uint)id, pane, ref empty, ref slot, ref empty,
                null, pane.Caption, null, out frame));
            pane.Frame = frame;
            pane.OnToolWindowCreated();
            return pane;
        }

        /// <summary>Returns the package's options page of the given type, created once.</summary>
        public DialogPage GetDialogPage(Type dialogPageType)
        {
            DialogPage page;
            if (!this.dialogPages.TryGetValue(dialogPageType, out page))
            {
                page = (DialogPage)Activator.CreateInstance(dialogPageType);
                this.dialogPages[dialogPageType] = page;
            }
            return page;
        }
    }
}
