/*
 * Hosts the extension inside Visual Studio and starts it in two stages. The minimal stage runs on
 * every startup attempt, while the heavier objects (output pane, settings, shell services, license
 * manager, change detector, selection monitor and menu commands) are built only once a web project
 * exists. The shared state lives in static Stons members, which this class fills and then reads
 * throughout. Load and Unload switch the package on and off through EnablePackage and
 * DisablePackage, which walk the registered commands on the solution control's UI thread.
 * QueryClose disposes the monitors once the shell agrees to close.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Reflection;
using System.IO.Ports;
using System.Threading;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    ///     This is the class that implements the package exposed by this assembly.
    ///     The minimum requirement for a class to be considered a valid package for Visual Studio
    ///     is to implement the IVsPackage interface and register itself with the shell.
    ///     The easiest way to achieve this it to derive the class from the Package class that provides
    ///     the implementation of the IVsPackage interface and uses the registration attributes defined
    ///     in the framework to register itself and its components with the shell.
    /// </summary>

    // This attribute tells the registration utility (regpkg.exe) that this class needs
    // to be registered as package.
    [PackageRegistration(UseManagedResourcesOnly = true)]
    // A Visual Studio component can be registered under different regitry roots; for instance
    // when you debug your package you want to register it in the experimental hive. This
    // attribute specifies the registry root to use if no one is provided to regpkg
    [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\8.0")]
    [Guid("0A5F1D56-860F-4DE7-B926-A28A5AB982B2")]
    [ProvideAutoLoad("f1536ef8-92ec-443c-9ed7-fdadf150da82")]
    [ProvideMenuResource(1000, 1)]
    [ProvideOptionPage(typeof(OptionsPage), "Dispatch", "User Settings", 100, 201, false)]

    // Purpose : the following line of code defines the tool 
    //          window that this package will create.  The tool 
    //          window implements the IVsWindowPane interface and 
    //          has its lifetime bounded by the instance of the package.  
    [ProvideToolWindow(typeof(DispatchWindowPane), Style = VsDockStyle.Tabbed,
        Window = EnvDTE.Constants.vsWindowKindSolutionExplorer, Orientation = ToolWindowOrientation.Right)]
    [ProvideLoadKey("standard", "1.0", "Dispatch", "TalleZa", 150)]
    public sealed partial class DispatchPackage : Package
    {
        /// <summary>
        /// Created by the full startup stage and disposed on close-down; it stays null if no web
        /// project ever appeared, which is why close-down checks it first.
        /// </summary>
        private SelectionMonitor selectionMonitor;
        private ProjectChangeDetector projectChangeDetector;
        private bool initializedMinimal;
        /// <summary>
        /// Set only as the last step of InitializePackageComplete, so an exception earlier in that
        /// stage leaves it false and the next InitializePackage call retries the whole stage.
        /// </summary>
        private bool initializedComplete;
        /// <summary>
        /// Wraps the DTE application object as an OLE service provider; the same instance is handed
        /// to both the change detector and the selection monitor.
        /// </summary>
        private ServiceProvider serviceProvider;
        private IVsTrackProjectDocuments2 vsTPD2;
        private uint dwCookieChangeDetector;
        private uint dwCookieSelectionMonitor;
        /// <summary>
        /// Backing flag for Enabled; Load returns at once while it is true.
        /// </summary>
        private bool enabled;

        static MethodInvoker timerInvoker = null;
        static EventHandler timerHandler = null;

        /// <summary>
        ///     Constructor for the DispatchPackage class.
        ///     Initializes a new instance of the <see cref="DispatchPackage"/> class.
        /// </summary>
        public DispatchPackage()
        {
            // Formerly in same method as component initialization:
            // without this code, some dialogs rendered with
            // an odd classical over a XP theme fade
            System.Windows.Forms.Application.EnableVisualStyles();
        }

        /// <summary>
        /// Written by EnablePackage and DisablePackage through Stons.Package, which points at this
        /// instance once the full startup stage has run.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public SelectionMonitor SelectionMonitor
        {
            get { return selectionMonitor; }
        }
        public ProjectChangeDetector ProjectChangeDetector
        {
            get { return projectChangeDetector; }
        }

        /// <summary>
        /// Called as a part of the initialization of the package being
        /// hosted in the Visual Studio IDE.
        /// Initialization of the component is done in the Initialize()
        /// method.
        /// </summary>
        protected override void Initialize()
        {
            // All startup goes through InitializePackage, so the solution handlers below can run
            // the same path again later.
            InitializePackage();
        }

        internal void InitializePackage()
        {
            try
            {
                // Once the full stage has completed, repeated calls from the solution handlers
                // return here without doing any work.
                if (initializedComplete)
                    return;

                // Runs on every call that gets past the guard above, so it runs again each time a
                // solution event arrives while no web project exists.
                InitializePackageMinimal();

                // The full stage queries shell services, so it has to come after base.Initialize.
                base.Initialize();

                //Do not instantiate a bunch of other objects unless a web app project is present.
                if (!Functions.DoesWebProjectExist())
                    return;

                // Reached only when a web project is present and the full stage has not yet
                // completed.
                this.InitializePackageComplete();
            }
            catch (System.Exception ex)
            {
                // The error is traced rather than rethrown, so a startup failure does not
                // propagate out of Initialize to the shell.
                Functions.TraceError("Pkg Initialize", ex, true);
            }
        }

        private void InitializePackageComplete()
        {
            //Stons values
            Stons.OutputPane = GetOutputPane();
            // The same output pane is shared with the tool window through its static field, so
            // this copy must be made after GetOutputPane has filled Stons.OutputPane.
            DispatchWindowPane.outputWindowPane = Stons.OutputPane;
            Stons.Settings = Settings.Load();
            Stons.Shell = (IVsUIShell)this.GetService(typeof(IVsUIShell));
            // DefineCommandHandler registers nothing while MenuService is null, so this assignment
            // must come before DefineCommandHandlers.
            Stons.MenuService = (OleMenuCommandService)GetService(typeof(IMenuCommandService));
            Stons.LicenseManager = new LicenseManager();
            Stons.Package = this;

            Functions.AddFtpMessages(); // Forces licensing to happen

            // The DTE application object is cast to the OLE service provider interface and wrapped
            // for the two monitors created next.
            serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Stons.Dte.Application);

            projectChangeDetector = new ProjectChangeDetector(serviceProvider);

            selectionMonitor = new SelectionMonitor(serviceProvider);

            // Reads Stons.LicenseManager and Stons.SolutionControl, so it comes after both are in
            // place. It catches its own errors, so a failure there does not stop
            // initializedComplete from being set.
            DefineCommandHandlers();

            // Started only after every menu command has been registered.
            Stons.LicenseManager.KickoffInitializeValidation();

            initializedComplete = true;
        }


        /// <summary>
        /// Re-runs startup so that a web project appearing after the package loaded still triggers
        /// the full stage; the solution control is told about the opened solution only when a web
        /// project exists.
        /// </summary>
        private void SolutionEvents_Opened()
        {
            this.InitializePackage();

            if (Functions.DoesWebProjectExist()) { Stons.SolutionControl.SolutionOpened(); };
        }
        /// <summary>
        /// Same re-entry as on solution open; the new project is passed on only when a web project
        /// exists afterwards.
        /// </summary>
        private void SolutionEvents_ProjectAdded(EnvDTE.Project project)
        {
            this.InitializePackage();

            if (Functions.DoesWebProjectExist()) { Stons.SolutionControl.ProjectAdded(project); }
        }

        protected override int QueryClose(out bool canClose)
        {
            // The base result is returned unchanged; cleanup runs only when the close may go on.
            int retVal = base.QueryClose(out canClose);
            if (canClose)
                PrepareForCloseDown();
            return retVal;
        }

        /// <summary>
        /// Each object is checked for null because the full startup stage may never have run.
        /// </summary>
        private void PrepareForCloseDown()
        {
            //Put cleanup routines here
            try
            {
                if (projectChangeDetector != null)
                    projectChangeDetector.Dispose();
                if (selectionMonitor != null)
                    selectionMonitor.Dispose();

                // The FTP client is shut down through the solution control, and only if that
                // control exists.
                if (Stons.SolutionControl != null)
                    Stons.SolutionControl.KillFtpClient();
            }
            catch (System.Exception ex)
            {
                // Close-down errors are traced and swallowed, so QueryClose still returns the base
                // result.
                Functions.TraceError("Closing down", ex, true);
            }
        }
        #region Package Members
        /// <summary>
        /// Does nothing while the package is already enabled. Otherwise it resets the FTP license
        /// key, enables the package, shows a placeholder node, initializes the solution control
        /// with the given flag, and may schedule an update check.
        /// </summary>
        internal void Load(bool forceLoadSolution)
        {
            if (this.Enabled) { return; }

            //Other serverprojects could have been loaded in the meantime, reset the license key in the FTP component before opening a new project
            try
            {
                // If setting the key throws, the user sees a message and an update check runs, but
                // Load still goes on to enable the package.
                Xceed.Ftp.Licenser.LicenseKey = Stons.FtpLicenseKey;
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("There was an error validating the license for the FTP component. Please report this bug.");
                Functions.TraceError("FTP Licensing", ex, true);
                Functions.CheckForUpdate(true);
            }
            // Must come before the control is initialized, because EnablePackage clears the
            // solution tree on the UI thread.
            EnablePackage();

            // Placeholder node shown before the control initializes.
            Stons.SolutionControl.AddNoWebProjectsNode("No solution open");

            //Try to initialize the control.
            Stons.SolutionControl.Initialize(forceLoadSolution);

            // Do an autoupdate check if the time has been surpassed

            if (Stons.Settings.AutoCheckForUpdate)
            {
                // TimeSpan.Days counts whole days only. For example, a last check 30 hours ago
                // gives Days = 1 and schedules a check, while 23 hours gives Days = 0 and skips
                // it.
                TimeSpan diff = DateTime.Now.Subtract(Stons.Settings.LastUpdateCheckTime);

                if (diff.Days >= 1)
                {
                    // The check runs on its own thread after a 60 second sleep, so Load returns
                    // without waiting for it.
                    ThreadStart threadStart = new ThreadStart(
                        () =>
                        {
                            System.Threading.Thread.Sleep(60000); // Wait a minute to not overwhelm VS startup
                            Functions.CheckForUpdate(true);
                        });
                    System.Threading.Thread updateThread = new System.Threading.Thread(threadStart);
                    updateThread.Start();


                }

            }
        }

        /// <summary>
        /// Starts a 100 ms System.Timers.Timer only when the tool window pane exists; timer_Elapsed
        /// stops and disposes it on its first tick.
        /// </summary>
        internal void HideDispatchExistenceTimer()
        {
            if (Stons.ToolWindowPane != null)
            {

                System.Timers.Timer t = new System.Timers.Timer();

                t.Interval = 100;
                t.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                t.Start();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and turns the timer into a one-shot by stopping and
        /// disposing it on the first elapse.
        /// </summary>
        internal void timer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            //Turn off the timer;
            System.Timers.Timer t = sender as System.Timers.Timer;
            t.Stop();
            t.Dispose();
        }

        /// <summary>
        /// The solution is unloaded before the package is disabled, and DisablePackage then clears
        /// the tree and stats on the UI thread.
        /// </summary>
        internal void Unload()
        {
            Stons.SolutionControl.UnloadSolution();

            DisablePackage();
        }

        /// <summary>
        /// Serves as the handler for the main menu command, so that command is registered but does
        /// nothing when invoked.
        /// </summary>
        internal void DoNothing(object sender, EventArgs e)
        {
            return;
        }

        /// <summary>
        /// Registers every command ID with its handler. Enabled or Visible is set from IsLicensed
        /// at registration time, and later license changes flip Enabled through
        /// TogglePackageEnable. Some commands also get a query-status handler.
        /// </summary>
        private void DefineCommandHandlers()
        {
            try
            {
                OleMenuCommand menuItem = null;

                CommandID cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidWindowWebProjContext);
                menuItem = DefineCommandHandler(new EventHandler(this.CreateOrShowDispatchWindow), cmd);
                // IsLicensed is read once here; EnablePackage and DisablePackage update the
                // enabled state later.
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidWindowMainMenu);
                menuItem = DefineCommandHandler(new EventHandler(this.CreateOrShowDispatchWindow), cmd);

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidWindowToolbar);
                menuItem = DefineCommandHandler(new EventHandler(this.CreateOrShowDispatchWindow), cmd);
                menuItem.Visible = false;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidEnterLicense);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.EnterLicenseKey), cmd);
                // The label reflects the license at registration; EnablePackage and DisablePackage
                // later rewrite the text of the command keyed 8227 with these same two labels.
                menuItem.Text = Stons.LicenseManager.IsLicensed ? "Edit License Key" : "Enter License Key";

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidAbout);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ShowAboutForm), cmd);

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidHelp);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ShowHelp), cmd);
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidCheckForUpdate);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.CheckForUpdate), cmd);
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidReportBug);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ReportBug), cmd);
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidShowOptions);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ShowOptions), cmd);
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidCompareLocal);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.StartCompareLocalProjects), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidCompareRemote);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.StartCompareRemoteProjects), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidResetLocalTimes);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ActiveProjResetLocalTimes), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidEditDeployConfig);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.EditDeployConfig), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                
                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidToggleAutoUncheck);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ToggleAutoUncheck), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidAddDeployConfig);
                // The add-config command reuses the EditDeployConfig handler.
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.EditDeployConfig), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.IDM_MainMenu);
                menuItem = DefineCommandHandler(new EventHandler(this.DoNothing), cmd);
                menuItem.Visible = false;


                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidActiveWapItem);
                // With a query-status handler attached, the shell asks QueryStatusMenuItem before
                // showing the item, and that handler can override the Visible value set here.
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.StartUploadSelectedItems), cmd, new EventHandler(Stons.SolutionControl.QueryStatusMenuItem));
                menuItem.Visible = Stons.LicenseManager.IsLicensed;


                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidUploadActiveItem);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.StartUploadSelectedItems), cmd, new EventHandler(Stons.SolutionControl.QueryStatusMenuItem));
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidWindowWapProjContext);
                // Starts hidden; QueryStatusWAPProjectItem is consulted when the shell queries the
                // item's state.
                menuItem = DefineCommandHandler(new EventHandler(this.CreateOrShowDispatchWindow), cmd, new EventHandler(Stons.SolutionControl.QueryStatusWAPProjectItem));
                menuItem.Visible = false;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidRefresh);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.RefreshSolution), cmd);
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidUploadItems);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.StartUploadCheckedItems), cmd);
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidChangeViewLinear);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ToggleLinearView), cmd);
                menuItem.Enabled = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidStop);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.StopThread), cmd);
                menuItem.Visible = false;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidShowSolEx);
                // This command is visible and enabled whatever the license state.
                menuItem = DefineCommandHandler(new EventHandler(this.ShowSolutionExplorer), cmd);
                menuItem.Visible = true;
                menuItem.Enabled = true;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidDeleteRemote);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.DeleteRemoteProjectItems), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidDownloadRemote);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.DownloadRemoteProjectItems), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidRenameRemote);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.BeginRenameRemoteProjectItem), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidRefreshRemote);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.RefreshRemoteProject), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidShowRemote);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.ShowRemoteProjectItems), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                cmd = new CommandID(GuidsList.guidClientCmdSet, PkgCmdId.cmdidHideRemote);
                menuItem = DefineCommandHandler(new EventHandler(Stons.SolutionControl.HideRemoteProjectItems), cmd);
                menuItem.Visible = Stons.LicenseManager.IsLicensed;

                //Toggle dispatch toolbar's visibility to initial state. Do this in case VS remembers it from the last session- 
                //if the state kept is wrong, then Dispatch isn't shown at first start;
                Stons.SolutionControl.ToggleToolbarEnabled(Stons.SolutionControl.ConfiguredProjectExists());
            }
            catch (System.Exception ex) { Functions.TraceError("Defining command handlers", ex, true); return; }

        }

        private void ShowSolutionExplorer(object sender, EventArgs e)
        {
            Functions.ShowSolutionExplorer();

        }
        #endregion

        #region Tractability Methods
        /// <summary>
        /// Typed wrapper over the service lookup. The cast throws InvalidCastException if the
        /// returned service does not implement T.
        /// </summary>
        public T GetService<T>()
        {
            return (T)this.GetService(typeof(T));
        }

        /// <summary>
        /// Registers a command without a query-status handler.
        /// </summary>
        internal OleMenuCommand DefineCommandHandler(EventHandler handler, CommandID id)
        {
            return DefineCommandHandler(handler, id, null);
        }
        /// <summary>
        /// Returns null when the package is zombied or no menu service is stored; otherwise it
        /// returns the command it added to both the shell menu service and Stons.MenuCommands.
        /// </summary>
        internal OleMenuCommand DefineCommandHandler(EventHandler handler, CommandID id, EventHandler queryStatus)
        {
            //If the package is in a zombied state, return null
            if (this.Zombied)
                return null;

            OleMenuCommand menuItem = null;

            if (Stons.MenuService != null)
            {
                if (queryStatus == null)
                {
                    menuItem = new OleMenuCommand(handler, id);
                }
                else
                {
                    // This OleMenuCommand overload takes a change handler ahead of the
                    // query-status handler; an empty delegate fills that slot.
                    menuItem = new OleMenuCommand(handler, delegate { }, queryStatus, id);
                }
                Stons.MenuService.AddCommand(menuItem);
                // Keyed by the numeric command ID alone, so adding a second command with the same
                // ID makes Dictionary.Add throw. TogglePackageEnable and the label updates walk
                // this dictionary.
                Stons.MenuCommands.Add(id.ID, menuItem);
            }
            return menuItem;
        }

        /// <summary>
        /// Stores the output window frame in Stons.OutputWindowFrame, then creates a pane named
        /// Dispatch and reads it back by the same GUID. The two flags passed to CreatePane make the
        /// pane initially visible and cleared with the solution.
        /// </summary>
        private IVsOutputWindowPane GetOutputPane()
        {
            IVsOutputWindowPane pane;
            // First we need obtain the instance of the IVsOutputWindow service (to find the window)

            // Service SVsUIShell == IVsUIShell
            IVsUIShell uiShell =  (IVsUIShell)this.GetService(typeof(SVsUIShell));

            Guid outputWindowFrameGuid = GuidsList.guidOutputWindowFrame;
            Stons.OutputWindowFrame = null;
            // ThrowOnFailure turns a failing HRESULT into an exception, which reaches the catch in
            // InitializePackage.
            ErrorHandler.ThrowOnFailure(uiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fFindFirst, ref outputWindowFrameGuid, out Stons.OutputWindowFrame));

            // Get the output window
            IVsOutputWindow outputWindow =  (IVsOutputWindow)this.GetService(typeof(SVsOutputWindow));

            // CreatePane and GetPane must use the same GUID to refer to the same pane.
            Guid myCustomPane = new Guid("24F61632-BAEE-49cb-97FC-6E257C1C9000");
            string name = "Dispatch";
            ErrorHandler.ThrowOnFailure(outputWindow.CreatePane(ref myCustomPane, name, 1, 1));
            ErrorHandler.ThrowOnFailure(outputWindow.GetPane(ref myCustomPane, out pane));
            return pane;
        }
        #endregion


        #region WindowPane and Window Management
        /// <summary>
        /// Create or Show Dispatch Window pane/user control.
        /// </summary>
        private void CreateOrShowDispatchWindow(Object sender, EventArgs arguments)
        {
            try
            {
                // If the frame cannot be cast to IVsWindowFrame, a trace line is written and
                // nothing is shown.
                IVsWindowFrame frame = Stons.ToolWindowPane.Frame as IVsWindowFrame;
                if (frame == null)
                {
                    Functions.TraceLine("Error finding Dispatch window pane.");
                    return;
                }

                // Shows the tool window frame; a failing HRESULT becomes an exception that is
                // traced below.
                ErrorHandler.ThrowOnFailure(frame.Show());
            }
            catch (System.Exception ex)
            {
                Functions.TraceError("Create Dispatch Window", ex, true);
            }
        }
        #endregion


        /// <summary>
        /// The UI work runs only on a transition from disabled to enabled: it hides the license
        /// panel, enables the commands and the toolbar, and clears the tree. Enabled is set true
        /// either way, and the command keyed 8227 is relabeled if it has been registered.
        /// </summary>
        internal void EnablePackage()
        {

            if (!Stons.Package.Enabled)
            {
                Stons.SolutionControl.LicensePanel.Visible = false;
                TogglePackageEnable(true);
                Stons.SolutionControl.ToggleToolbarEnabled(true);
            }
            Stons.Package.Enabled = true;


            //Try to change the context menu for the item already created
            if (Stons.MenuCommands.ContainsKey(8227))
                Stons.MenuCommands[8227].Text = "Edit License Key";
        }
        /// <summary>
        /// Unlike EnablePackage, this runs the toggle without checking the current state, then
        /// relabels the command keyed 8227 if it has been registered.
        /// </summary>
        internal void DisablePackage()
        {
            TogglePackageEnable(false);
            Stons.Package.Enabled = false;

            //Try to change the context menu for the item already created
            if (Stons.MenuCommands.ContainsKey(8227))
                Stons.MenuCommands[8227].Text = "Enter License Key";
        }
        /// <summary>
        /// Control.Invoke runs the delegate on the solution control's UI thread and waits for it to
        /// finish. Every registered command except the IDs listed below gets the new Enabled value,
        /// then the tree and stats are cleared, whether enabling or disabling.
        /// </summary>
        private void TogglePackageEnable(bool enable)
        {
            Stons.SolutionControl.Invoke(new MethodInvoker(
                delegate()
                {
                    foreach (OleMenuCommand thisCommand in Stons.MenuCommands.Values)
                    {
                        switch (thisCommand.CommandID.ID)
                        {
                            // Commands with these IDs keep the Enabled value they were given at
                            // registration.
                            case 8201: break;
                            case 8209: break;
                            case 8227: break;
                            case 8215: break;
                            case 8241: break;
                            case 8242: break;
                            default:
                                thisCommand.Enabled = enable;
                                break;

                        }


                    }

                    // Clearing happens in both directions, so enabling also starts from an empty
                    // tree.
                    Stons.SolutionControl.SolutionTree.Nodes.Clear();
                    Stons.SolutionControl.ClearStats();
                }));


        }

        /// <summary>
        /// Unloads first, then shows the license panel and collapses the second split panel so that
        /// only the license prompt stays visible.
        /// </summary>
        internal void InvalidateDueToLicensing()
        {
            Stons.Package.Unload();

            Stons.SolutionControl.LicensePanel.Visible = true;
            Stons.SolutionControl.SplitContainer.Panel2Collapsed = true;
        }
    }

    /// <summary>
    /// Carries an array of project changes; there is no constructor, so Changes stays null until a
    /// caller sets it.
    /// </summary>
    public sealed class ProjectChangeDetectedEventArgs : EventArgs
    {
        ProjectChangeItem[] changes;
        public ProjectChangeItem[] Changes { get { return changes; } set { changes = value; } }
    }
}
