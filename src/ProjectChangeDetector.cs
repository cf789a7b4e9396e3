/*
 * Turns the shell's project document notifications into one .NET event. The constructor subscribes
 * to the SVsTrackProjectDocuments service and keeps the cookie it returns. From then on, each add,
 * remove or rename callback passes its count and path array to Raise, which tags every path with
 * one change type and raises ProjectChangeDetected once for that callback. Dispose uses the cookie
 * to end the subscription. Query and source control callbacks do no work and return success, so
 * the detector never blocks an operation.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// Listens to the shell's project document events and reports files and folders that were
    /// added to, removed from or renamed in a project.
    /// </summary>
    public class ProjectChangeDetector : IVsTrackProjectDocumentsEvents2
    {
        /// <summary>
        /// This is the HRESULT success code that every callback returns to the shell.
        /// </summary>
        private const int S_OK = 0;
        private IVsTrackProjectDocuments2 trackProjectDocuments;
        /// <summary>
        /// This cookie is set by the advise call in the constructor. Dispose hands it back to
        /// identify the subscription to end.
        /// </summary>
        private uint cookie;

        /// <summary>
        /// Raised after files or folders were added, removed or renamed, once per shell event.
        /// </summary>
        public event EventHandler<ProjectChangeDetectedEventArgs> ProjectChangeDetected;

        /// <summary>
        /// Advises the SVsTrackProjectDocuments service of the given provider.
        /// </summary>
        public ProjectChangeDetector(System.IServiceProvider serviceProvider)
        {
            this.trackProjectDocuments = (IVsTrackProjectDocuments2)serviceProvider.GetService(typeof(SVsTrackProjectDocuments));
            // From here on, the shell calls the interface methods below on this instance until
            // Dispose runs.
            this.trackProjectDocuments.AdviseTrackProjectDocumentsEvents(this, out this.cookie);
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            // trackProjectDocuments is set to null after unadvising, so a second Dispose call does
            // nothing.
            if (this.trackProjectDocuments != null)
            {
                this.trackProjectDocuments.UnadviseTrackProjectDocumentsEvents(this.cookie);
                this.trackProjectDocuments = null;
            }
        }

        /// <summary>
        /// Raise expects paths to hold at least count entries, and it reads them by index from 0 to
        /// count - 1.
        /// </summary>
        private int Raise(ProjectChangeType type, int count, string[] paths)
        {
            // The handler is copied to a local first, so a subscriber that detaches after the null
            // check cannot make the call fail.
            EventHandler<ProjectChangeDetectedEventArgs> handler = this.ProjectChangeDetected;
            // When nobody is listening or the batch is empty, no array is built and no event is
            // raised.
            if (handler == null || count == 0)
                return S_OK;

            ProjectChangeItem[] changes = new ProjectChangeItem[count];
            for (int i = 0; i < count; i++)
            {
                // Every item in one batch gets the same change type. For example, three added
                // files become one event with three AddedFile items, in the shell's path order.
                changes[i].ChangeType = type;
                changes[i].ItemPath = paths[i];
            }
            handler(this, new ProjectChangeDetectedEventArgs { Changes = changes });
            return S_OK;
        }

        #region IVsTrackProjectDocumentsEvents2: after the change
        public int OnAfterAddFilesEx(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags)
        {
            // cFiles counts the files across all projects in the call, and rgFirstIndices is
            // ignored, so the event does not say which project each path belongs to.
            return Raise(ProjectChangeType.AddedFile, cFiles, rgpszMkDocuments);
        }

        public int OnAfterRemoveFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags)
        {
            return Raise(ProjectChangeType.RemovedFile, cFiles, rgpszMkDocuments);
        }

        public int OnAfterRenameFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags)
        {
            // Only the new names are passed on, so listeners never see the old paths of renamed
            // files.
            return Raise(ProjectChangeType.RenamedFile, cFiles, rgszMkNewNames);
        }

        public int OnAfterAddDirectoriesEx(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags)
        {
            return Raise(ProjectChangeType.AddedDirectory, cDirectories, rgpszMkDocuments);
        }

        public int OnAfterRemoveDirectories(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags)
        {
            return Raise(ProjectChangeType.RemovedDirectory, cDirectories, rgpszMkDocuments);
        }

        public int OnAfterRenameDirectories(int cProjects, int cDirs, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags)
        {
            return Raise(ProjectChangeType.RenameDirectory, cDirs, rgszMkNewNames);
        }
        #endregion

        #region IVsTrackProjectDocumentsEvents2: not used
        /// <summary>
        /// These return success without filling in the result arrays, so the detector never vetoes
        /// a query.
        /// </summary>
        public int OnQueryAddFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults) { return S_OK; }
        public int OnQueryRenameFiles(IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults) { return S_OK; }
        public int OnQueryRenameDirectories(IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults) { return S_OK; }
        public int OnQueryAddDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults) { return S_OK; }
        public int OnQueryRemoveFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults) { return S_OK; }
        public int OnQueryRemoveDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults) { return S_OK; }
        public int OnAfterSccStatusChanged(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus) { return S_OK; }
        #endregion
    }
}
