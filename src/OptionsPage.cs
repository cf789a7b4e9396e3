/*
 * Serves as the Dispatch page in Tools - Options, keeping its own copy of eleven user settings.
 * The shell loads values into the page with LoadSettingsFromStorage and writes them back with
 * SaveSettingsToStorage. Both methods work on the one shared Stons.Settings object, loading it
 * first if it is still null. The page's properties are only a buffer: an edit in the grid reaches
 * Stons.Settings and the saved file only when SaveSettingsToStorage runs.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// The "Dispatch / User Settings" page of Tools - Options: the user-editable settings,
    /// read from and saved to Stons.Settings.
    /// </summary>
    [Guid("37A112A2-EB69-4f8f-AF35-5D90FCA409E5")]
    public class OptionsPage : DialogPage
    {
        #region Properties
        /// <summary>
        /// The Category, DisplayName and Description attributes set how each property is grouped,
        /// labelled and explained in the Options property grid. The property names match the
        /// Settings members they are copied to and from.
        /// </summary>
        [Category("General"), DisplayName("Show Dispatch automatically"), Description("Shows the Dispatch window when a solution with web projects is loaded.")]
        public bool AutoShowDispatch { get; set; }

        [Category("General"), DisplayName("Show Solution Explorer toolbar button"), Description("Shows the Dispatch button on the Solution Explorer toolbar.")]
        public bool ShowSolExToolbarIcon { get; set; }

        [Category("General"), DisplayName("Time stamp output"), Description("Prefixes the lines Dispatch writes to the Output window with the time.")]
        public bool ShowTimeStampOutput { get; set; }

        [Category("Project Items"), DisplayName("Track changed items"), Description("Checks files in the tree when they are written.")]
        public bool TrackChangedItems { get; set; }

        [Category("Project Items"), DisplayName("Display linear view automatically"), Description("Shows the linear view of the checked items after a compare.")]
        public bool AutoDisplayLinear { get; set; }

        [Category("Project Items"), DisplayName("Show remote item tool tips"), Description("Shows the remote item's details as tool tips in the tree.")]
        public bool ShowRemoteItemToolTips { get; set; }

        [Category("Updates"), DisplayName("Check for updates automatically"), Description("Checks for a new version once a day.")]
        public bool AutoCheckForUpdate { get; set; }

        [Category("Updates"), DisplayName("Include pre-releases"), Description("Also offers pre-release versions when checking for updates.")]
        public bool CheckUpdatesForPreRelease { get; set; }

        [Category("Error Reports"), DisplayName("Submit error reports automatically"), Description("Sends error reports without asking first.")]
        public bool AutoSubmitErrorReports { get; set; }

        /// <summary>
        /// The two bug report strings are copied both ways without any check, so an empty or null
        /// value comes back out just as it went in.
        /// </summary>
        [Category("Error Reports"), DisplayName("Name"), Description("Your name, put on bug reports.")]
        public string BugReportName { get; set; }

        [Category("Error Reports"), DisplayName("E-mail"), Description("Your e-mail address, put on bug reports.")]
        public string BugReportEmail { get; set; }
        #endregion

        #region Storage
        /// <summary>
        /// Copies the current settings into the page.
        /// </summary>
        public override void LoadSettingsFromStorage()
        {
            // The page can be opened before a web project made the package load its settings.
            if (Stons.Settings == null)
                Stons.Settings = Settings.Load();

            // s refers to the shared Stons.Settings instance itself, so other code that reads
            // Stons.Settings sees these values.
            Settings s = Stons.Settings;
            this.AutoShowDispatch = s.AutoShowDispatch;
            this.ShowSolExToolbarIcon = s.ShowSolExToolbarIcon;
            this.ShowTimeStampOutput = s.ShowTimeStampOutput;
            this.TrackChangedItems = s.TrackChangedItems;
            this.AutoDisplayLinear = s.AutoDisplayLinear;
            this.ShowRemoteItemToolTips = s.ShowRemoteItemToolTips;
            this.AutoCheckForUpdate = s.AutoCheckForUpdate;
            this.CheckUpdatesForPreRelease = s.CheckUpdatesForPreRelease;
            this.AutoSubmitErrorReports = s.AutoSubmitErrorReports;
            this.BugReportName = s.BugReportName;
            this.BugReportEmail = s.BugReportEmail;
        }

        /// <summary>
        /// Copies the page into the settings and saves them.
        /// </summary>
        public override void SaveSettingsToStorage()
        {
            // This is the same lazy load as in LoadSettingsFromStorage, so a save that runs before
            // any load still has an object to write into.
            if (Stons.Settings == null)
                Stons.Settings = Settings.Load();

            Settings s = Stons.Settings;
            // These assignments change the shared in-memory settings straight away, before the
            // Save call below runs.
            s.AutoShowDispatch = this.AutoShowDispatch;
            s.ShowSolExToolbarIcon = this.ShowSolExToolbarIcon;
            s.ShowTimeStampOutput = this.ShowTimeStampOutput;
            s.TrackChangedItems = this.TrackChangedItems;
            s.AutoDisplayLinear = this.AutoDisplayLinear;
            s.ShowRemoteItemToolTips = this.ShowRemoteItemToolTips;
            s.AutoCheckForUpdate = this.AutoCheckForUpdate;
            s.CheckUpdatesForPreRelease = this.CheckUpdatesForPreRelease;
            s.AutoSubmitErrorReports = this.AutoSubmitErrorReports;
            s.BugReportName = this.BugReportName;
            s.BugReportEmail = this.BugReportEmail;
            // Save runs only after all eleven values are assigned, so each save persists the
            // page's whole set at once.
            s.Save();
        }
        #endregion
    }
}
