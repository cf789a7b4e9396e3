using System;
using System.IO;
using System.Xml;
using TalleZa.Library;

namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// The user's settings, kept as XML in the user's application-data folder under "Dispatch".
    /// Public because XmlSerializer only handles public types.
    /// </summary>
    public class Settings
    {
        #region Properties
        /// <summary>Checks for a new version once a day after loading.</summary>
        public bool AutoCheckForUpdate { get; set; } = true;
        /// <summary>Shows the linear view of checked items after a compare.</summary>
        public bool AutoDisplayLinear { get; set; }
        /// <summary>Shows the Dispatch window when a solution with web projects is loaded.</summary>
        public bool AutoShowDispatch { get; set; } = true;
        /// <summary>Sends error reports without asking.</summary>
        public bool AutoSubmitErrorReports { get; set; }
        /// <summary>E-mail address put on bug reports.</summary>
        public string BugReportEmail { get; set; }
        /// <summary>Name put on bug reports.</summary>
        public string BugReportName { get; set; }
        /// <summary>Also offers pre-release versions when checking for updates.</summary>
        public bool CheckUpdatesForPreRelease { get; set; }
        /// <summary>When the last update check ran.</summary>
        public DateTime LastUpdateCheckTime { get; set; }
        /// <summary>The licence key, saved only after it was validated.</summary>
        public string LicenseKey { get; set; }
        /// <summary>Shows the remote item's details as tool tips in the tree.</summary>
        public bool ShowRemoteItemToolTips { get; set; } = true;
        /// <summary>Shows the Dispatch button on the Solution Explorer toolbar.</summary>
        public bool ShowSolExToolbarIcon { get; set; } = true;
        /// <summary>Prefixes the lines written to the Output pane with the time.</summary>
        public bool ShowTimeStampOutput { get; set; }
        /// <summary>Checks files in the tree when they are written.</summary>
        public bool TrackChangedItems { get; set; } = true;
        /// <summary>Position of the window's splitter, kept by the SolutionControl.</summary>
        public int SplitterDistance { get; set; } = 200;
        /// <summary>Whether the linear view is shown, kept by the SolutionControl.</summary>
        public bool LinearView { get; set; }
        /// <summary>Address of the maker's web service that receives bug reports.</summary>
        public string WebServiceUrl { get; set; } = "http://www.product-site.example/services/DispatchService.asmx";

        /// <summary>
        /// The settings file: Dispatch\settings.xml in the user's application-data folder.
        /// </summary>
        public static string SettingsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dispatch", "settings.xml"); }
        }
        #endregion

        #region Load and Save
        /// <summary>
        /// Reads the settings file, or returns the defaults when there is none.
        /// </summary>
        public static Settings Load()
        {
            if (!File.Exists(SettingsPath))
                return new Settings();

            XmlDocument xml = new XmlDocument();
            xml.Load(SettingsPath);
            return (Settings)Xml.Deserialize(xml, typeof(Settings));
        }

        /// <summary>
        /// Writes the settings file, creating its folder when needed.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            XmlDocument xml = Xml.Serialize(this);
            xml.Save(SettingsPath);
        }
        #endregion
    }
}
