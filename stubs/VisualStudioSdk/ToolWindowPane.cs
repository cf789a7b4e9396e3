// Stand-in for the managed package framework's ToolWindowPane/WindowPane (Microsoft.VisualStudio.Shell.15.0):
// the pane of a tool window, framed by the shell; only what DispatchWindowPane and the host use.
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>A tool window's pane: its control (<see cref="Window"/>), caption, toolbar and frame.</summary>
    public class ToolWindowPane : IDisposable
    {
        private readonly System.IServiceProvider provider;

        /// <summary>Creates the pane; services come from <paramref name="provider"/>, else from the package.</summary>
        public ToolWindowPane(System.IServiceProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>The window caption.</summary>
        public string Caption { get; set; }

        /// <summary>Resource id of the tab bitmap strip.</summary>
        public int BitmapResourceID { get; set; }

        /// <summary>Index of the tab image in the bitmap strip.</summary>
        public int BitmapIndex { get; set; }

        /// <summary>The command-table menu shown as the window's toolbar.</summary>
        public CommandID ToolBar { get; set; }

        /// <summary>Where the toolbar sits (a VSTWT_LOCATION value).</summary>
        public int ToolBarLocation { get; set; }

        /// <summary>The control hosted in the frame.</summary>
        public virtual IWin32Window Window
        {
            get { return null; }
        }

        /// <summary>The shell's frame (an IVsWindowFrame) once the window is created.</summary>
        public object Frame { get; internal set; }

        /// <summary>The package that created the pane.</summary>
        public object Package { get; internal set; }

        /// <summary>Services of the provider given to the constructor, else of the package.</summary>
        protected object GetService(Type serviceType)
        {
            if (this.provider != null)
                return this.provider.GetService(serviceType);
            System.IServiceProvider sp = this.Package as System.IServiceProvider;
            return sp == null ? null : sp.GetService(serviceType);
        }

        /// <summary>Called when the frame closes.</summary>
        protected internal virtual void OnClose()
        {
        }

        /// <summary>Called right after the shell created the frame.</summary>
        public virtual void OnToolWindowCreated()
        {
        }

        /// <summary>Disposes the hosted control.</summary>
        public void Dispose()
        {
            IDisposable control = this.Window as IDisposable;
            if (control != null)
                control.Dispose();
        }
    }

    /// <summary>
    /// Base of an options page shown by Tools.Options: its public properties are edited in a property
    /// grid, loaded before the page shows and saved when it is accepted.
    /// </summary>
    public class DialogPage : Component
    {
        /// <summary>Reads the page's settings from their store.</summary>
        public virtual void LoadSettingsFromStorage()
        {
        }

        /// <summary>Writes the page's settings to their store.</summary>
        public virtual void SaveSettingsToStorage()
        {
        }
    }
}
