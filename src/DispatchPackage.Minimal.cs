using System;
using EnvDTE;
using EnvDTE80;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// The minimal startup of the package: what the rest of the package reads before anything else.
    /// </summary>
    public sealed partial class DispatchPackage
    {
        #region Minimal Initialization
        /// <summary>
        /// Sets the DTE, the tool window pane (which creates the SolutionControl) and the solution
        /// events, and has the window and menus follow the loaded projects when a solution is opened
        /// or a project added. Runs once, whether or not the solution holds a web project.
        /// </summary>
        private void InitializePackageMinimal()
        {
            if (this.initializedMinimal)
                return;

            Stons.Dte = this.GetService(typeof(DTE)) as DTE2;

            // Creates the pane if it does not exist yet; the pane's constructor creates the control.
            Stons.ToolWindowPane = (DispatchWindowPane)this.FindToolWindow(typeof(DispatchWindowPane), 0, true);

            // Kept in a static field so that the events object is not collected with its handlers.
            Stons.Events = Stons.Dte.Events.SolutionEvents;
            Stons.Events.Opened += new _dispSolutionEvents_OpenedEventHandler(this.SolutionEvents_Opened);
            Stons.Events.ProjectAdded += new _dispSolutionEvents_ProjectAddedEventHandler(this.SolutionEvents_ProjectAdded);

            // Registered after the handlers above, which initialise the package first: the window
            // and menus follow whether the loaded solution holds web projects, licensed or not
            // (SolutionControl.Initialize does the same only once the package is loaded).
            Stons.Events.Opened += new _dispSolutionEvents_OpenedEventHandler(Functions.EnsureVisibilityBasedOnLoadedProjects);
            Stons.Events.ProjectAdded += delegate(Project project) { Functions.EnsureVisibilityBasedOnLoadedProjects(); };

            this.initializedMinimal = true;
        }
        #endregion
    }
}
