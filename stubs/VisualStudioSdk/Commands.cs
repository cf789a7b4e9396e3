// Stand-in for the managed package framework's menu commands and service provider
// (Microsoft.VisualStudio.Shell.15.0): OleMenuCommand, OleMenuCommandService, ServiceProvider.
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>A menu command with a changeable text whose status is queried before it shows.</summary>
    public class OleMenuCommand : MenuCommand
    {
        private string text;

        /// <summary>Creates a command invoking <paramref name="invokeHandler"/>.</summary>
        public OleMenuCommand(EventHandler invokeHandler, CommandID id)
            : base(invokeHandler, id)
        {
        }

        /// <summary>Creates a command with change and before-query-status handlers.</summary>
        public OleMenuCommand(EventHandler invokeHandler, EventHandler changeHandler, EventHandler beforeQueryStatus, CommandID id)
            : base(invokeHandler, id)
        {
            this.CommandChanged += changeHandler;
            this.BeforeQueryStatus += beforeQueryStatus;
        }

        /// <summary>Raised when the shell asks for the command's status, before it shows the command.</summary>
        public event EventHandler BeforeQueryStatus;

        /// <summary>The menu text; null leaves the command table's text.</summary>
        public virtual string Text
        {
            get { return this.text; }
            set
            {
                this.text = value;
                this.OnCommandChanged(EventArgs.Empty);
            }
        }

        /// <summary>Raises <see cref="BeforeQueryStatus"/>, then returns the OLECMDF flags.</summary>
        public override int OleStatus
        {
            get
            {
                EventHandler handler = this.BeforeQueryStatus;
                if (handler != null)
                    handler(this, EventArgs.Empty);
                return base.OleStatus;
            }
        }
    }

    /// <summary>The package's command service; context menus are shown by the shell.</summary>
    public class OleMenuCommandService : MenuCommandService
    {
        /// <summary>Creates the service over the package's services.</summary>
        public OleMenuCommandService(System.IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        /// <summary>Asks the shell (<see cref="IVsUIShell.ShowContextMenu"/>) to show menu <paramref name="menuID"/> at screen point x, y.</summary>
        public override void ShowContextMenu(CommandID menuID, int x, int y)
        {
            IVsUIShell shell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
            Guid group = menuID.Guid;
            POINTS[] pos = { new POINTS { x = (short)x, y = (short)y } };
            ErrorHandler.ThrowOnFailure(shell.ShowContextMenu(0, ref group, menuID.ID, pos, null));
        }
    }

    /// <summary>A System.IServiceProvider over a shell (OLE) service provider.</summary>
    public class ServiceProvider : System.IServiceProvider
    {
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private readonly IOleServiceProvider provider;

        /// <summary>Wraps <paramref name="sp"/>.</summary>
        public ServiceProvider(IOleServiceProvider sp)
        {
            this.provider = sp;
        }

        /// <summary>Returns the service whose type is <paramref name="serviceType"/>, or null.</summary>
        public object GetService(Type serviceType)
        {
            System.IServiceProvider sp = this.provider as System.IServiceProvider;
            if (sp != null)
                return sp.GetService(serviceType);
            return QueryService(this.provider, serviceType);
        }

        /// <summary>Asks an OLE service provider for the service guid of <paramref name="serviceType"/>.</summary>
        internal static object QueryService(IOleServiceProvider sp, Type serviceType)
        {
            Guid sid = serviceType.GUID;
            Guid iid = IID_IUnknown;
            IntPtr punk;
            if (sp.QueryService(ref sid, ref iid, out punk) != VSConstants.S_OK || punk == IntPtr.Zero)
                return null;
            try
            {
                return Marshal.GetObjectForIUnknown(punk);
            }
            finally
            {
                Marshal.Release(punk);
            }
        }
    }
}
