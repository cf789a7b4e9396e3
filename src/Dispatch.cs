/*
 * Holds FTP deployment settings that are saved as XML in a "deploy.config" file inside the project
 * folder, along with small data types for remote listing items, string ordering, fixed identifiers
 * and text replacement rules. DeployConfig.Load reads that file, decrypts the stored password and
 * takes the project path from the file's own folder. Save encrypts the password in place,
 * serializes the whole object, keeps the file's hidden and read-only attributes, then decrypts the
 * password again. FullifyPath and FtpRemotePathFull build remote paths from the initial remote
 * root and the configured remote path.
 */
namespace TalleZa.Packages.Dispatch
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;
    using Xceed.Ftp;
    using TalleZa.Library;

    /// <summary>
    /// A plain data holder for one remote entry, with no behaviour beyond ToString and Clone.
    /// </summary>
    public class RemoteItem
    {
        public bool Verified;
        public bool Visible;
        public string LocalPath;
        public long Size;
        public DateTime DateTime;
        public string RemotePath;
        public ItemStatus ItemStatus;
        public FtpItemType ItemType;

        /// <summary>
        /// Any text rendering of an item shows its local path, or an empty string when LocalPath is
        /// null.
        /// </summary>
        public override string ToString()
        {
            return LocalPath;
        }

        internal RemoteItem Clone()
        {
            // Builds the copy with an object initializer, so later changes to the copy's fields
            // leave the original item unchanged.
            return new RemoteItem() {
                Verified = Verified, Visible = Visible, LocalPath = LocalPath, RemotePath = RemotePath,
                ItemStatus = ItemStatus, ItemType = ItemType
            };
        }
    }

    public class PathSorter : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // Uses string.CompareTo, which compares by the current culture rather than ordinally;
            // a null x throws, while a null y sorts before any non-null x.
            return x.CompareTo(y);
        }
    }

    /// <summary>
    /// Fixed identifiers kept as static readonly fields, so each is built once and shared by all
    /// readers.
    /// </summary>
    static class GuidsList
    {
        // Packages
        public static readonly Guid guidClientPkg = new Guid("0A5F1D56-860F-4DE7-B926-A28A5AB982B2");

        // Command Ids
        public static readonly Guid guidClientCmdSet = new Guid("9957E232-881B-45DE-A3B3-EA32D1FE1EA0");

        // Tool Windows
        public static readonly Guid guidOutputWindowFrame = new Guid("34e76e81-ee4a-11d0-ae2e-00a0c90fffc3");
    };

    /// <summary>
    /// Public read-write properties without XmlIgnore are written out by Save and read back by
    /// Load; XmlIgnore members are left out of the file.
    /// </summary>
    public class DeployConfig
    {
        private bool validated;
        private string projectPath;
        private bool savePassword;
        private string ftpServer;
        private string ftpServerOs;
        private string ftpServerType;
        /// <summary>
        /// Starts empty, so FtpRemotePathFull equals FtpRemotePath until a root is assigned.
        /// </summary>
        private string ftpRemoteInitial = string.Empty;
        private string ftpUserID;
        private string ftpPassword;
        private bool ftpPassive;
        private string ftpRemotePath;
        /// <summary>
        /// Port 21 is the standard FTP control port, and the timeout is kept in seconds.
        /// </summary>
        private int ftpPort = 21;
        private int ftpTimeout = 20;
        private bool msFtpUserPre;
        private CompilationMode compilationMode;
        private bool uncheckUploadedFiles = true;
        private bool uploadAssemblyWhenCs = true;
        /// <summary>
        /// Maps a string key to a DateTime and is stored with the rest of the settings.
        /// </summary>
        private SerializableDictionary<string, DateTime> uploadLog = new SerializableDictionary<string, DateTime>();
        private ArrayList ignoreFilters = new ArrayList();
        private List<KeyValuePair> groupedExtensions = new List<KeyValuePair>();
        private List<StringReplacement> stringReplacements = new List<StringReplacement>();

        /// <summary>
        /// Each pair ties a main extension to a companion file extension, for example ".aspx" to
        /// ".aspx.cs".
        /// </summary>
        public DeployConfig()
        {
            groupedExtensions.Add(new KeyValuePair(".aspx", ".aspx.cs"));
            groupedExtensions.Add(new KeyValuePair(".aspx", ".aspx.vb"));
            groupedExtensions.Add(new KeyValuePair(".ascx", ".ascx.cs"));
            groupedExtensions.Add(new KeyValuePair(".ascx", ".ascx.vb"));
            groupedExtensions.Add(new KeyValuePair(".master", ".master.cs"));
            groupedExtensions.Add(new KeyValuePair(".master", ".master.vb"));
            groupedExtensions.Add(new KeyValuePair(".xsd", ".xss"));
            groupedExtensions.Add(new KeyValuePair(".xsd", ".xsx"));
            groupedExtensions.Add(new KeyValuePair(".mdf", "_log.ldf"));
        }

        #region serialized
        /// <summary>
        /// Not stored in the file, so a loaded config always starts with whatever value the
        /// constructor leaves here.
        /// </summary>
        [XmlIgnore]
        public string FtpRemoteInitial { get { return ftpRemoteInitial; } set { ftpRemoteInitial = value; } }

        [XmlIgnore]
        public string LocalMonitorPath { get { return ProjectPath; } }

        [XmlIgnore]
        public CompilationMode CompilationMode { get { return compilationMode; } set { compilationMode = value; } }

        public bool SavePassword { get { return savePassword; } set { savePassword = value; } }

        public string FtpServerOs { get { return ftpServerOs; } set { ftpServerOs = value; } }

        public string FtpServerType { get { return ftpServerType; } set { ftpServerType = value; } }

        public bool Validated { get { return validated; } set { validated = value; } }

        public List<StringReplacement> StringReplacements { get { return stringReplacements; } set { stringReplacements = value; } }

        /// <summary>
        /// Converts the stored seconds to milliseconds, so the default of 20 gives 20000.
        /// </summary>
        public int FtpTimeoutMs { get { return ftpTimeout * 1000; } }

        public int FtpPort { get { return ftpPort; } set { ftpPort = value; } }
        /// <summary>
        /// Gets number of seconds before assuming a timeout in network operation.
        /// </summary>
        public int FtpTimeout { get { return ftpTimeout; } set { ftpTimeout = value; } }

        [XmlIgnore]
        public List<KeyValuePair> GroupedExtensions { get { return groupedExtensions; } set { groupedExtensions = value; } }


        [XmlIgnore]
        public string ProjectPath { get { return projectPath; } set { projectPath = value; } }

        /// <summary>
        /// Takes the last segment of the project folder: "C:\Web\Site" gives "Site", while a
        /// trailing backslash gives an empty string.
        /// </summary>
        [XmlIgnore]
        public string ProjectName { get { if (ProjectPath != null) return Path.GetFileName(ProjectPath); else return null; } }

        /// <summary>
        /// Each filter is written as a "Filter" element holding a string.
        /// </summary>
        [XmlArrayItem("Filter", typeof(string))]
        public ArrayList IgnoreFilters { get { return ignoreFilters; } set { ignoreFilters = value; } }

        [XmlIgnore]
        public bool UploadAssemblyWhenCs { get { return uploadAssemblyWhenCs; } set { uploadAssemblyWhenCs = value; } }

        public SerializableDictionary<string, DateTime> UploadLog { get { return uploadLog; } set { uploadLog = value; } }
        #endregion

        /// <summary>
        /// Null whenever ProjectPath is null, and Save depends on that value.
        /// </summary>
        [XmlIgnore]
        public string SavePath  { get { if (ProjectPath == null) return null; return Path.Combine(ProjectPath, "deploy.config"); } }

        public bool UncheckUploadedFiles { get { return uncheckUploadedFiles; } set { uncheckUploadedFiles = value; } }

        public string FtpServer { get { return ftpServer; } set { ftpServer = value; } }

        public string FtpUserID { get { return ftpUserID; } set { ftpUserID = value; } }

        public string FtpPassword { get { return ftpPassword; } set { ftpPassword = value; } }

        public bool FtpPassive { get { return ftpPassive; } set { ftpPassive = value; } }

        /// <summary>
        /// Joins the two parts, then collapses a doubled slash: "/home/" and "/site" give
        /// "/home//site", which becomes "/home/site".
        /// </summary>
        public string FtpRemotePathFull { get { string path = string.Format("{0}{1}", FtpRemoteInitial, FtpRemotePath); path = path.Replace("//", "/"); return path; } }

        public string FtpRemotePath { get { return ftpRemotePath; }
            // The value must not be null. A non-blank value gains a leading slash, so "site"
            // becomes "/site", while "" and "  " stay as they are.
            set { ftpRemotePath = value; if (!ftpRemotePath.StartsWith("/") && ftpRemotePath.Trim() != string.Empty) ftpRemotePath = "/" + ftpRemotePath; }
        }

        /// <summary>
        /// Adds the default ignore filters and grouped file extensions
        /// </summary>
        internal void SetDefaults()
        {
            // Filters are appended without checking what is already there, so each call adds
            // another copy of every entry.
            IgnoreFilters.Add("*.sln");
            IgnoreFilters.Add(@"*\aspnet_client");
            IgnoreFilters.Add("*.pdb");
            IgnoreFilters.Add("*.suo");
            IgnoreFilters.Add("*.*scc");
            IgnoreFilters.Add("*.exclude");
            IgnoreFilters.Add("*.refresh");
            IgnoreFilters.Add("*.webinfo");
            IgnoreFilters.Add("*.ldf");
            IgnoreFilters.Add("*Thumbs.db");
            IgnoreFilters.Add(@"*\bin\*.xml");

            // The constructor has added these pairs already; they are set anew, not doubled.
            groupedExtensions.Clear();
            groupedExtensions.Add(new KeyValuePair(".aspx", ".aspx.cs"));
            groupedExtensions.Add(new KeyValuePair(".aspx", ".aspx.vb"));
            groupedExtensions.Add(new KeyValuePair(".ascx", ".ascx.cs"));
            groupedExtensions.Add(new KeyValuePair(".ascx", ".ascx.vb"));
            groupedExtensions.Add(new KeyValuePair(".master", ".master.cs"));
            groupedExtensions.Add(new KeyValuePair(".master", ".master.vb"));
            groupedExtensions.Add(new KeyValuePair(".xsd", ".xss"));
            groupedExtensions.Add(new KeyValuePair(".xsd", ".xsx"));
            groupedExtensions.Add(new KeyValuePair(".mdf", "_log.ldf"));
        }

        /// <summary>
        /// Returns true on success and false on any exception, showing an error box in the failure
        /// case.
        /// </summary>
        public bool Save()
        {
            // Keeps the plain password so the catch block can restore it if anything fails after
            // encryption.
            string plainPassword = ftpPassword;
            try
            {
                if (ftpPassword != null)
                    ftpPassword = Security.Encrypt(ftpPassword);

                // Throws on a null SavePath, which sends control to the catch block.
                FileInfo info = new FileInfo(SavePath);
                bool setHidden = false;
                bool setReadOnly = false;
                if (info.Exists)
                {
                    if ((File.GetAttributes(info.FullName) & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        setHidden = true;

                    }

                    if ((File.GetAttributes(info.FullName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        setReadOnly = true;
                    }

                    if (setReadOnly || setHidden)
                    {
                        // Clears hidden and read-only first, so xml.Save can overwrite the
                        // existing file.
                        File.SetAttributes(info.FullName, FileAttributes.Normal);
                    }

                }

                XmlDocument xml = Xml.Serialize(this);
                xml.Save(SavePath);

                if (setHidden)
                {
                    // Sets the attributes to Hidden alone, replacing all others, so ReadOnly has
                    // to be added back afterwards.
                    File.SetAttributes(info.FullName, FileAttributes.Hidden);
                }
                
                if (setReadOnly)
                {
                    // ORs ReadOnly into the current attributes so the Hidden flag set just above
                    // is kept.
                    File.SetAttributes(info.FullName, File.GetAttributes(info.FullName) | FileAttributes.ReadOnly);
                }

                // Reverses the earlier encryption step, so the in-memory field holds the result of
                // Security.Decrypt again after a successful save.
                if (ftpPassword != null)
                    ftpPassword = Security.Decrypt(ftpPassword);

                return true;
            }
            catch (Exception)
            {
                // Any failure, including a null SavePath, ends here and returns false rather than
                // throwing to the caller; the field gets its plain-text password back.
                ftpPassword = plainPassword;
                MessageBox.Show(
                    string.Format(
                    "There was an error saving the deploy configuration file to '{0}'. Please ensure that the file or it's parent directory are not read-only or locked.", SavePath),
                    "Error Saving Deploy Config",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
        }

        public static DeployConfig Load(string savePath)
        {
            // This fresh instance is only a placeholder; it is replaced by the deserialized one,
            // or null is returned instead.
            DeployConfig config = new DeployConfig();
            try
            {
                if (File.Exists(savePath))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(savePath);
                    // ProjectPath is not stored in the file, so it is set a few lines below from
                    // the file's folder.
                    config = (DeployConfig)Xml.Deserialize(xml, typeof(DeployConfig));
                    if (config.ftpPassword != null)
                        config.ftpPassword = Security.Decrypt(config.ftpPassword);

                    // "C:\Web\Site\deploy.config" gives "C:\Web\Site", which also makes SavePath
                    // point back at the same file.
                    config.projectPath = Path.GetDirectoryName(savePath);
                    // The stored SavePassword value is overridden: it becomes true exactly when a
                    // password was read from the file.
                    if (config.FtpPassword != null)
                        config.SavePassword = true;
                    else
                        config.SavePassword = false;

                    return config;
                }

                // A missing file gives null, not an empty config, so callers must check for null.
                return null;
            }
            catch (Exception ex)
            {
                // Errors are traced and shown to the user, and control then falls through to
                // return null.
                Functions.TraceError("Opening deploy.config", ex, false);
                MessageBox.Show("There was an error opening the deploy file",
                    "Error Loading Deploy Config",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Fully qualifies a raw remote path, which may already be absolute or be relative to either of the remote roots.
        /// </summary>
        internal string FullifyPath(string path)
        {
            // The checks run in order, all case-insensitive: a path already under the initial root
            // is returned unchanged, and the "/" and empty roots are skipped because every
            // absolute path, or every path, would match them.
            if (FtpRemoteInitial != "/" && FtpRemoteInitial != string.Empty && path.ToLower().StartsWith(FtpRemoteInitial.ToLower()))
            {
                return path;
            }
            else if (FtpRemotePath != "/" && path.ToLower().StartsWith(FtpRemotePath.ToLower()))
            {
                // Example with root "/home" and remote path "/site": "/site/a.txt" gets only the
                // root in front. An empty FtpRemotePath matches every path, so in that case this
                // branch takes all paths the first check does not.
                return Functions.CombineRemotePaths(FtpRemoteInitial, path);
            }
            else
            {
                // A path matching neither root is treated as relative to the full remote path:
                // "a.txt" is combined with "/home/site".
                return Functions.CombineRemotePaths(FtpRemotePathFull, path);
            }
        }
    }

    /// <summary>
    /// Holds a file pattern, the text to look for and its replacement, stored in the config through
    /// the StringReplacements list; it contains no replacement logic of its own.
    /// </summary>
    public class StringReplacement 
    {
        private string filePattern;
        private string lookFor;
        private string replaceWith;

        public string FilePattern { get { return filePattern; } set { filePattern = value; } }
        public string LookFor { get { return lookFor; } set { lookFor = value; } }
        public string ReplaceWith { get { return replaceWith; } set { replaceWith = value; } }
    }

}
