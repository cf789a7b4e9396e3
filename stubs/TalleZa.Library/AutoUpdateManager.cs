// Stand-in for the maker's update library TalleZa.AutoUpdate (not available): reads a small XML
// version file from a web address, compares versions and fetches and starts the installer.
//
// Version file format (VersionConfigUrl):
//   <VersionConfig>
//     <Version>2.0.0.0</Version>
//     <InstallerUrl>http://example.com/DispatchSetup.msi</InstallerUrl>
//     <Comments>optional note shown to the user</Comments>
//   </VersionConfig>
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace TalleZa.AutoUpdate
{
    /// <summary>
    ///     Result of AutoUpdateManager.CheckForUpdate.
    /// </summary>
    public enum AutoUpdateStatus
    {
        /// <summary>The version file names a newer version.</summary>
        NewVersion,
        /// <summary>The current version is the newest (or newer than the file's).</summary>
        LatestVersion,
        /// <summary>The version file could not be downloaded.</summary>
        ErrorDownloading,
        /// <summary>The version file could not be read.</summary>
        ErrorParsing
    }

    /// <summary>
    ///     Checks a version file for a newer version and installs it.
    /// </summary>
    public class AutoUpdateManager
    {
        private readonly Version currentVersion;
        private string installerUrl;

        /// <summary>
        ///     Creates a manager for the running version (e.g. "1.0.0.0").
        /// </summary>
        public AutoUpdateManager(string currentVersion)
        {
            this.currentVersion = new Version(currentVersion);
        }

        #region properties
        /// <summary>
        ///     Address of the version file.
        /// </summary>
        public string VersionConfigUrl { get; set; }

        /// <summary>
        ///     Folder the installer is downloaded into (created when missing).
        /// </summary>
        public string LocalSaveDir { get; set; }

        /// <summary>
        ///     The version named by the version file; null before a successful check.
        /// </summary>
        public string AvailableVersion { get; private set; }

        /// <summary>
        ///     The version file's comments; null when it has none.
        /// </summary>
        public string VersionComments { get; private set; }
        #endregion

        /// <summary>
        ///     Downloads and reads the version file. Failures are shown in a message box unless
        ///     suppressMessages is set, and returned as ErrorDownloading or ErrorParsing.
        /// </summary>
        public AutoUpdateStatus CheckForUpdate(bool suppressMessages)
        {
            string text;
            try
            {
                using (WebClient client = new WebClient())
                {
                    text = client.DownloadString(this.VersionConfigUrl);
                }
            }
            catch (Exception e)
            {
                this.ShowError(suppressMessages, string.Format("The version information could not be downloaded from '{0}':\n{1}", this.VersionConfigUrl, e.Message));
                return AutoUpdateStatus.ErrorDownloading;
            }

            Version available;
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(text);
                available = new Version(xml.SelectSingleNode("/VersionConfig/Version").InnerText.Trim());
                this.installerUrl = xml.SelectSingleNode("/VersionConfig/InstallerUrl").InnerText.Trim();
                XmlNode comments = xml.SelectSingleNode("/VersionConfig/Comments");
                this.VersionComments = comments == null || comments.InnerText.Trim().Length == 0 ? null : comments.InnerText.Trim();
                this.AvailableVersion = available.ToString();
            }
            catch (Exception e)
            {
                this.ShowError(suppressMessages, string.Format("The version information from '{0}' could not be read:\n{1}", this.VersionConfigUrl, e.Message));
                return AutoUpdateStatus.ErrorParsing;
            }

            return available > this.currentVersion ? AutoUpdateStatus.NewVersion : AutoUpdateStatus.LatestVersion;
        }

        /// <summary>
        ///     Downloads the installer named by the version file into LocalSaveDir and starts it.
        ///     Call after CheckForUpdate returned NewVersion; errors are thrown.
        /// </summary>
        public void PerformUpdate()
        {
            Directory.CreateDirectory(this.LocalSaveDir);
            string path = Path.Combine(this.LocalSaveDir, Path.GetFileName(new Uri(this.installerUrl).LocalPath));
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(this.installerUrl, path);
            }
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", "\"" + path + "\"");
            else
                Process.Start(path);
        }

        private void ShowError(bool suppressMessages, string message)
        {
            if (!suppressMessages)
                MessageBox.Show(message, "Check for Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
