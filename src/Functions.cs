/*
 * Static helpers for a Visual Studio package that deploys web projects over FTP, sharing state
 * through the static members of Stons (settings, menu commands, the tool window, the output pane,
 * an FTP message table and a session password cache). Tool window and menu visibility follow
 * whether any loaded project is classified as a web project. An FTP connection is built by
 * creating a client, logging in with a saved, cached or prompted password, and recording server
 * replies to describe the server. FTP errors are classified by matching lower-case phrases that
 * AddFtpMessages registers, so that table must be filled before ValidateFtpMessage is used.
 * Tracing writes to the output pane and can lead to a bug report dialog or an automatic
 * submission.
 */
using EnvDTE80;
using EnvDTE;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Configuration;
using System.IO;
using QlmLicenseLib;
using TalleZa.AutoUpdate;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using Xceed.Ftp;
using System.Diagnostics;
using System.Threading;
using VsWebSite;
using System.Net;
using System.Text.RegularExpressions;
using System.Reflection;
using Microsoft.Win32;
using TalleZa.Library;
using TalleZa.Packages.Dispatch;
using Microsoft.VisualStudio.Shell;


namespace TalleZa.Packages.Dispatch {
 /// <summary>
 /// Every member is static and reads Stons, so Stons.Dte, Stons.Settings and Stons.Package must be
 /// set before most of these are called; replyLog is the only state kept here.
 /// </summary>
 internal class Functions {
  

  #region Functions - dispatch commands
  /// <summary>
  /// Calls asking for the state already recorded return at once. The flag is only written at the
  /// end, so if a later step throws, the next call with the same value tries again.
  /// </summary>
  internal static void ToggleDispatchVisibility(bool visible) {
   if (visible == Stons.DispatchVisible)
    return;

   try {
    // The try and the key check both protect this step: a missing main menu entry is skipped and
    // any exception here is dropped.
    if (Stons.MenuCommands.ContainsKey(PkgCmdId.IDM_MainMenu)) {
     Stons.MenuCommands[PkgCmdId.IDM_MainMenu].Visible = visible;
    }
   } catch (Exception) { //a bug with VS2005 mistakenly shows the menu commands without checking if the package is loaded
   }

   // Only the web-site context key is checked; the application-project context and toolbar entries
   // are indexed on the assumption that they were registered with it.
   if (Stons.MenuCommands.ContainsKey(PkgCmdId.cmdidWindowWebProjContext)) {
    Stons.MenuCommands[PkgCmdId.cmdidWindowWebProjContext].Visible = visible;
    Stons.MenuCommands[PkgCmdId.cmdidWindowWapProjContext].Visible = visible;

    // With the toolbar icon setting off, the icon stays hidden even when visible is true.
    if (Stons.Settings.ShowSolExToolbarIcon)
     Stons.MenuCommands[PkgCmdId.cmdidWindowToolbar].Visible = visible;
    else
     Stons.MenuCommands[PkgCmdId.cmdidWindowToolbar].Visible = false;
   }


   // If the frame is not an IVsWindowFrame, the window is left alone, but DispatchVisible is still
   // updated below.
   IVsWindowFrame windowFrame = Stons.ToolWindowPane.Frame as IVsWindowFrame;
   if (windowFrame != null) {
    if (visible) {
     // Showing depends on AutoShowDispatch, while hiding always happens, so with that setting off
     // the window keeps whatever state it had when projects load.
     if (Stons.Settings.AutoShowDispatch) {
      windowFrame.Show();
      ShowSolutionExplorer();    
     }
    }
    else {
     windowFrame.Hide();
    }
   }
   Stons.DispatchVisible = visible;
  }

  internal static void ShowSolutionExplorer() {
   Stons.Dte.ExecuteCommand("View.SolutionExplorer", "");
  }

  /// <summary>
  /// True when at least one project in the solution gets a WebProjectType other than Unknown.
  /// </summary>
  internal static bool DoesWebProjectExist() {
   List<EnvDTE.Project> webProjects = GetLoadedWebProjects();
   return webProjects.Count > 0;
  }

  /// <summary>
  /// Shows the tool window and menus only while a web project is loaded, and hides them otherwise.
  /// </summary>
  internal static void EnsureVisibilityBasedOnLoadedProjects() {
   ToggleDispatchVisibility(DoesWebProjectExist());
  }
  #endregion Functions - dispatch commands

      
  /// <summary>
  /// Phrases are stored in lower case because ValidateFtpMessage lower-cases only the message and
  /// not the phrases. AddFtpMessage skips duplicates, so running this more than once does no harm.
  /// </summary>
  public static void AddFtpMessages() {
   AddFtpMessage(FtpMessage.InvalidSyntax, "label syntax is incorrect");
   AddFtpMessage(FtpMessage.InvalidCredentials, "530");
   
   AddFtpMessage(FtpMessage.InvalidPerms, "access is denied");
   AddFtpMessage(FtpMessage.InvalidPerms, "permission denied");
   AddFtpMessage(FtpMessage.InvalidPerms, "inaccessible");

   AddFtpMessage(FtpMessage.ItemMissing, "cannot find the file specified");
   AddFtpMessage(FtpMessage.ItemMissing, "cannot find the path specified");
   AddFtpMessage(FtpMessage.ItemMissing, "no such file or directory");
   AddFtpMessage(FtpMessage.ItemMissing, "failed to set default directory");
   AddFtpMessage(FtpMessage.ItemMissing, "not found");

   AddFtpMessage(FtpMessage.ItemExists, "already exists");
   AddFtpMessage(FtpMessage.ItemExists, "unable to rename");
   AddFtpMessage(FtpMessage.ItemExists, "failed to create");

   AddFtpMessage(FtpMessage.ItemInUse, "being used by another process");
   AddFtpMessage(FtpMessage.ItemInUse, "in use by");
  }

  /// <summary>
  /// Substring test against every phrase for the key. For example "550 No such file or directory."
  /// becomes lower case and contains "no such file or directory", so it is true for ItemMissing.
  /// The key must already have phrases registered before it is looked up.
  /// </summary>
  public static bool ValidateFtpMessage(string msg, string key) {
   msg = msg.ToLower();
   List<string> checks = Stons.FtpMessages[key];
   foreach (string check in checks) {
    if (msg.IndexOf(check) > -1)
     return true;
   }
   return false;
  }

  /// <summary>
  /// A new key gets a fresh list holding msg; for a known key msg is appended unless it is already
  /// present, so each list holds no duplicates.
  /// </summary>
  public static void AddFtpMessage(string key, string msg) {
   List<string> cache;
   if (Stons.FtpMessages.ContainsKey(key)) {
    cache = Stons.FtpMessages[key];
    if (cache.Contains(msg))
     return;
    else {
     cache.Add(msg);
     return;
    }
   }
   else {
    cache = new List<string>();
    cache.Add(msg);
    Stons.FtpMessages.Add(key, cache);
   }
  }


  /// <summary>
  /// Uses the node's LocalPath, so the same lower-casing and separator rules as the string overload
  /// apply.
  /// </summary>
  public static bool IsUnderNode(ProjectItemNode parentNode, string childPath) {
   return Functions.IsUnderNode(parentNode.LocalPath, childPath);
  }

  /// <summary>
  /// The is checks also match subclasses of the listed types.
  /// </summary>
  public static bool IsFtpConnectionError(Exception e) {
   if (
    e is Xceed.Ftp.FtpIOException ||
    e is Xceed.Ftp.FtpInvalidStateException ||
    e is Xceed.Ftp.FtpReplyException ||
    e is Xceed.Ftp.FtpTimeoutException ||
    e is Xceed.Ftp.FtpException
     )
    return true;
   else
    return false;
  }

  
  public static string AbsoluteProjectItemPath(string relItemPath, string projPath) {
   // Leading backslashes are trimmed because Path.Combine returns the second argument alone when
   // it is rooted; "\\App_Code\\a.cs" with "C:\\Site" gives "C:\\Site\\App_Code\\a.cs".
   return System.IO.Path.Combine(projPath, relItemPath.TrimStart("\\".ToCharArray()));
  }

  

  public static bool ValidateEmailAddress(string email) {
   Regex regex = new Regex(@"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
   // The address is trimmed before both the empty check and the match, so surrounding spaces are
   // accepted.
   return email.Trim() != String.Empty && regex.IsMatch(email.Trim());
  }

  /// <summary>
  /// Returns null, not an empty collection, when enumeration fails, and that failure goes through
  /// TraceError with report set, which asks the user about a bug report.
  /// </summary>
  public static Collection<IVsHierarchy> GetHierarchies() {
   try {
    IVsSolution solution = Stons.Package.GetService<IVsSolution>();
    IEnumHierarchies enumerator;
    Guid id = Guid.Empty;
    // The type GUID is left empty because no type-matching flag is passed, so every loaded project
    // is enumerated.
    solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref id, out enumerator);
    Collection<IVsHierarchy> hiers = new Collection<IVsHierarchy>();
    IVsHierarchy[] hierarchy = new IVsHierarchy[1];
    uint fetched;
    // Fetches one hierarchy per call into the reused one-slot array, and stores each before the
    // next fetch overwrites it.
    while (enumerator.Next(1, hierarchy, out fetched) == VSConstants.S_OK) {
     hiers.Add(hierarchy[0]);
    }
    return hiers;
   }
   catch (Exception e) {
    TraceError("Getting projects in solution", e, true);
    return null;
   }
  }

        
  public static string StripInitialFtpPrint(DeployConfig cfg, string remotePath) {
   string output = StripInitialFtp(cfg, remotePath);
   // An empty path or "/" left after stripping is shown as "<root>" for display only.
   if (output == String.Empty || output == "/")
    output = "<root>";
   return output;
  }
  public static string StripInitialFtp(DeployConfig cfg, string remotePath) {
   string output = remotePath.Trim();
   // Case-insensitive prefix removal. With FtpRemoteInitial "/home/u", the path "/home/u/www"
   // becomes "/www". When the initial folder is "/", nothing is stripped, so absolute paths keep
   // their leading slash.
   if (remotePath.ToLower().StartsWith(cfg.FtpRemoteInitial.ToLower()) && cfg.FtpRemoteInitial != "/")
    output = remotePath.Substring(cfg.FtpRemoteInitial.Length);
   return output;
  }       

 

  
  #region Functions - bug report
   /// <summary>
   /// Failures are traced without a bug report prompt, so an error here cannot lead back into
   /// ReportBug.
   /// </summary>
   public static void ShowOutputWindowPane() {
    try {
     Stons.OutputPane.Activate();
     Stons.OutputWindowFrame.Show();
    }
    catch (Exception e) {
     TraceError("Showing output window", e, false);
    }
   }

   public static void ReportBug(string key, Exception e) {
    using (BugReportForm form = new BugReportForm()) {
     // With a null key the form is shown without exception details.
     if (key != null)
      form.SetException(key, e);

     // Automatic submission also requires an exception, and the license key is used as the contact
     // when no bug report email is set.
     if (Stons.Settings.AutoSubmitErrorReports && e != null) {
      string bugReportEmail = String.IsNullOrEmpty(Stons.Settings.BugReportEmail) ? Stons.Settings.LicenseKey : Stons.Settings.BugReportEmail;
      form.SendBugReport(Stons.Settings.BugReportName, bugReportEmail, true);
     }
     else {
      form.ShowDialog();
     }
             
     form.Dispose();
    }
   }
  #endregion Functions - bug report


  #region Functions - update
   /// <summary>
   /// Unlicensed copies stop after one trace line; trial copies stop with a message box unless
   /// messages are suppressed. Otherwise the release feed is checked, and only when it reports the
   /// latest version is the pre-release feed checked, if that setting is on.
   /// </summary>
   public static void CheckForUpdate(bool suppressMessages) {
    if (!Stons.LicenseManager.IsLicensed) {
     TraceLine("Update Manager is disabled for unlicensed versions.");
     return;
    }
    else if (Stons.LicenseManager.ValidationResult.IsDemo) {
     string msgNLicensed = "Update Manager is disabled for trial versions";
     if (!suppressMessages)
      MessageBox.Show(msgNLicensed, "Check for Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
     TraceLine(msgNLicensed);
     return;
    }

    TraceLine("Checking for new version...");
    // The running assembly's version is the baseline that the update manager compares against the
    // feed.
    string currVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    AutoUpdateManager updateManager = new AutoUpdateManager(currVersion);
    updateManager.VersionConfigUrl = Stons.UpdateConfigUrl;
    // Downloads are saved in a folder under the user's roaming application data.
    updateManager.LocalSaveDir = Path.Combine(
     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
     "Dispatch");

    // suppressMessages is passed on so the manager can stay quiet for background checks as well.
    AutoUpdateStatus status = updateManager.CheckForUpdate(suppressMessages);
    if (status == AutoUpdateStatus.NewVersion) {
     Trace(String.Format("new version available - [{0}]", updateManager.AvailableVersion));
     //ask if they want to update now
     string msg = String.Format("A new version ({0}) of Dispatch is available but will require a restart of Visual Studio.", updateManager.AvailableVersion);
     if (updateManager.VersionComments != null)
      msg += "\n\nNote - " + updateManager.VersionComments;
     msg += "\n\nWould you like to update now?";
     DialogResult choice = MessageBox.Show(msg, "Dispatch - New Version Available", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
     // Update failures are traced without offering a bug report.
     if (choice == DialogResult.Yes) {
      try {
       updateManager.PerformUpdate();
      }
      catch (Exception e) {
       TraceError("Performing update", e, false);
      }
     }
    }
    else if (status == AutoUpdateStatus.LatestVersion) {
     //check pre-release updates
     bool shownPreRelease = false;
     
     if (Stons.Settings.CheckUpdatesForPreRelease) {
      // A second manager is created with the same version and save folder but pointed at the
      // pre-release feed.
      updateManager = new AutoUpdateManager(currVersion);
      updateManager.VersionConfigUrl = Stons.PreReleaseUpdateConfigUrl;
      updateManager.LocalSaveDir = Path.Combine(
       Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
       "Dispatch");

      AutoUpdateStatus preStatus = updateManager.CheckForUpdate(suppressMessages);
      switch (preStatus) {
       case AutoUpdateStatus.ErrorDownloading:
       case AutoUpdateStatus.ErrorParsing:
         break; //this is already handled in the first part

        case AutoUpdateStatus.LatestVersion:
         break; //this case can't happen - just handling the warning

        // Only a newer pre-release version leads to a prompt; error statuses are ignored here.
        case AutoUpdateStatus.NewVersion:
         shownPreRelease = true;
         Trace(String.Format("new pre-release version available [{0}]", updateManager.AvailableVersion));
         //ask if they want to update now
         string msgPre = String.Format("A new pre-release version ({0}) of Dispatch is available but will require a restart of Visual Studio.", updateManager.AvailableVersion);
         if (updateManager.VersionComments != null)
          msgPre += "\n\nNote - " + updateManager.VersionComments;
         msgPre += "\n\nWould you like to update now?";
         DialogResult choicePre = MessageBox.Show(msgPre, "Dispatch - New PRE-RELEASE Version Available", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
         if (choicePre == DialogResult.Yes) {
          try {
           updateManager.PerformUpdate();
          }
          catch (Exception e) {
           TraceError("Performing update", e, false);
          }
         }
         break;
      }
     }

     // The latest-version message is skipped when a pre-release was offered, even if the user
     // declined it.
     if (!shownPreRelease) {
      Trace(String.Format("no new version - you are using the latest version [{0}]", currVersion));
      if (!suppressMessages) {
       MessageBox.Show(String.Format("You are using the latest version ({0})", currVersion), "Dispatch Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
     }
    }
    // Reached whenever the license checks pass, so the time is saved whether or not an update was
    // found, accepted or the feed failed.
    Stons.Settings.LastUpdateCheckTime = DateTime.Now;
    Stons.Settings.Save();
   }
  #endregion Functions - update


  #region Functions - string manipulation
   public static string TrimStart(string input, string toTrim) {
    // Case-insensitive, and only one occurrence is removed: TrimStart("/Root/a", "/root") gives
    // "/a".
    if (input.ToLower().StartsWith(toTrim.ToLower()))
     return input.Substring(toTrim.Length);
    else
     return input;
   }
   public static string TrimEnd(string input, string toTrim) {
    // TrimEnd("page.ASPX", ".aspx") gives "page"; without a match the input is returned unchanged.
    if (input.ToLower().EndsWith(toTrim.ToLower()))
     return input.Substring(0, input.Length - toTrim.Length);
    else
     return input;
   }
  #endregion Functions - string manipulation

  /// <summary>
  /// Both paths are lower-cased, and a trailing separator is required, so "c:\web" does not contain
  /// "c:\website".
  /// </summary>
  public static bool IsUnderNode(string parentPath, string childPath) {
   parentPath = parentPath.ToLower();
   childPath = childPath.ToLower();
   // A path counts as under itself, so a node matches its own path.
   if (parentPath == childPath)
    return true;
   else
    return childPath.StartsWith(parentPath + Path.DirectorySeparatorChar);
  }



  /// <summary>
  /// Gives the insert position that keeps directories before files and each group in
  /// case-insensitive alphabetical order. With children "bin", "obj", "a.cs", "c.cs", the file
  /// "b.cs" gets 3 (the index of "c.cs") and the directory "lib" gets 1. A directory sorting after
  /// every directory gets one past the last directory, here 2; a file sorting last gets Count, here
  /// 4.
  /// </summary>
  public static int GetNodeOrderIndex(ProjectItemNode root, ProjectItemNode node) {
   int lastDirIndex = -1;
   foreach (ProjectItemNode n in root.Nodes) {
    if (n.ItemType == ProjectItemType.Directory)
     lastDirIndex = n.Index;
    if (n.ItemType == node.ItemType && String.Compare(n.Text.ToLower(), node.Text.ToLower()) == 1)
     return n.Index;
   }
   if (node.ItemType == ProjectItemType.Directory) return lastDirIndex + 1;
   else return root.Nodes.Count;
  }


  

  /// <summary>
  /// For a file, returns the index of the first node whose lower-cased text sorts after it, with no
  /// regard to node type; "b" among "a", "c" gets 1. For a directory, idx ends on the last node
  /// visited, so the result is one past it.
  /// </summary>
  public static int GetNodeOrderIndex(TreeNodeCollection col, TreeNode node, bool directory) {
   int idx = 0;
   foreach (TreeNode n in col) {
    if (directory) idx = n.Index;
    else if (n.Text.ToLower().CompareTo(node.Text.ToLower()) == 1) return n.Index;
   }
   if (directory) return idx + 1;
   else return col.Count;
  }

  


  #region Functions - tracing
  internal static void Trace(string msg) {
   // Writes without a newline, and does nothing until the output pane exists.
   if (Stons.OutputPane != null)
    Stons.OutputPane.OutputString(msg);
  }
  internal static void TraceLine() {
   TraceLine("");
  }
  internal static void Trace(string msg, params object[] arr) {
   // Formatting is applied only when arguments are given, so a message containing braces, such as
   // "{x}", is written literally when there are none.
   string f = arr.Length == 0 ? msg : string.Format(msg, arr);
   Trace(f);
  }

  internal static void TraceLine(string msg, params object[] arr) {
   string f = arr.Length == 0 ? msg : string.Format(msg, arr);
   TraceLine(f);
  }

  internal static void TraceLine(string msg) {
   // The newline goes before the text, which lets a later Trace call continue the same row, as
   // with "Disconnecting ftp..." followed by "complete". A timestamp is added only when the
   // setting is on and the message is not blank.
   string timeStamp = (Stons.Settings != null && Stons.Settings.ShowTimeStampOutput && msg.Trim() != string.Empty) ? DateTime.Now.ToString() + " - " : string.Empty;
   Trace(System.Environment.NewLine + timeStamp + msg);
  }

  internal static void TraceError(Exception e, bool report) {
   TraceError(null, e, report);
  }
  internal static void TraceError(string section, Exception e, bool report) {
   if (
    e is System.Threading.ThreadAbortException || //ignore this one because its the stop/abort synchronized operation exception
    e is Xceed.Ftp.FtpAbortException || //ignore this one because its the stop synchronized operation exception
    e == null
    )
    return;

   try {
    Exception deepestEx = TalleZa.Library.Functions.GetDeepestException(e);
    string err = deepestEx.ToString();
    section = section == null ? "" : "@" + section + ":" + Environment.NewLine;
    err = section + err;
    TraceLine(err);

    if (report) {
     string msg = Stons.Settings.AutoSubmitErrorReports
      ? "Dispatch encountered a slight error so we've submitted a bug report on your behalf. Thanks for letting us know."
      : "Dispatch encountered a slight error and we'd like to fix it. Would you like to report this?";

     DialogResult choice = MessageBox.Show(msg, "Dispatch Error Report", Stons.Settings.AutoSubmitErrorReports ? MessageBoxButtons.OK : MessageBoxButtons.YesNo, MessageBoxIcon.Error);
     if (choice == DialogResult.No)
      return;

     ReportBug(section, e);
    }
   }
   catch (Exception) {
    //not much we can do here - the tracing failed
   }
  }
  #endregion Functions - tracing

  /// <summary>
  /// On a failed save the form is shown again, and this call returns what the retry returns.
  /// </summary>
  internal static bool ShowEditProjectConfigForm(bool center, DeployConfig config, ProjectNode projNode) {
   ProjectConfigForm form = new ProjectConfigForm();
   form.ProjectName = config.ProjectName;
   form.ProjectNode = projNode;
   form.DeployConfig = config;
   // The form is filled from the config before it is shown, so opening and cancelling leaves the
   // config's values unchanged.
   form.Hydrate(form.DeployConfig);

   if (center) form.StartPosition = FormStartPosition.CenterScreen;

   DialogResult result = form.ShowDialog();
   form.Dispose();
   // Cancelling returns false without saving. After OK, config is taken from the form before
   // saving, so a retry opens with the edited values.
   if (result == DialogResult.OK) {
    config = form.DeployConfig;
    bool success = config.Save();
    if (!success) {
     MessageBox.Show("There was an error saving the config file.", "Dispatch Save Error");
     success = ShowEditProjectConfigForm(center, config, projNode);
    }
    return success;
   }
   return false;
  }

  public static void ShowOptions() {
   try {
    // Opens the Tools Options dialog at the page identified by the GUID argument; any failure is
    // ignored.
    Stons.Dte.ExecuteCommand("Tools.Options", "37A112A2-EB69-4f8f-AF35-5D90FCA409E5");
   }
   catch (Exception) { }
  }

  public static List<EnvDTE.Project> GetLoadedWebProjects() {

   List<EnvDTE.Project> output = new List<EnvDTE.Project>();

   foreach (EnvDTE.Project p in Stons.Dte.Solution.Projects) {
    if (Functions.GetWebProjectType(p) != WebProjectType.Unknown)
     output.Add(p);
   }//end foreach project in solution

   return output;
  }

  /// <summary>
  /// Web site projects are classified by their WebSiteType property: 0 gives FileSystem and 1 gives
  /// IIS, and other values fall through to Unknown. Other projects count as WebApplication when
  /// they carry the "WebApplication" extender. Errors are traced without a report and return
  /// Unknown.
  /// </summary>
  public static WebProjectType GetWebProjectType(EnvDTE.Project p) {
   if (p == null) return WebProjectType.Unknown;

   try {
    if (p.Object is VSWebSite) {
     Functions.GetProjectPath(p);
     int propCount = p.Properties.Count;
     // Properties are 1-based here, so the loop runs from 1 to Count.
     for (int i = 1; i <= propCount; i++) {
      // Each property is read in its own try so that one unreadable property does not stop the
      // scan.
      try {
       if (p.Properties.Item(i) != null && p.Properties.Item(i).Name == "WebSiteType" && p.Properties.Item(i).Value is int) {
        int webSiteType = (int)p.Properties.Item(i).Value;
        switch (webSiteType) {
         case 0: //prjWebSiteTypeFileSystem
          return WebProjectType.FileSystem;
         case 1: //prjWebSiteTypeIis
          return WebProjectType.IIS;
         default:
          break;
        }
       }
      }
      catch (Exception) {
      }//swallow this exception
     }
    }
    else { //assume its a web application project
     bool isWebProject = Functions.ProjectHasExtender(p, "WebApplication");
     if (isWebProject)
      return WebProjectType.WebApplication;
    }
   }
   catch (Exception e) {
    TraceError("Checking if web project", e, false);
    return WebProjectType.Unknown;
   }
   return WebProjectType.Unknown;
  }
  /// <summary>
  /// The match is exact and case-sensitive. A null extender list or any other failure is caught and
  /// gives false.
  /// </summary>
  public static bool ProjectHasExtender(EnvDTE.Project project, string extenderName) {
   bool found = false;

   try {
    object[] extenders = project.ExtenderNames as object[];

    foreach (object extender in extenders) {
     if (extender.ToString() == extenderName) {
      found = true;
      break;
     }
    }
   }
   catch (Exception) {
   }

   return found;
  }

  public static bool IsFTPValid(DeployConfig config) {
   if (config == null) return false;
   if (String.IsNullOrEmpty(config.FtpServer)) return false;
   // A password is required only when it is meant to be saved; otherwise EnsureLogin takes it from
   // the session cache or a prompt.
   if (String.IsNullOrEmpty(config.FtpPassword) && config.SavePassword) return false;
   if (String.IsNullOrEmpty(config.FtpUserID)) return false;
   return true;
  }




  public static void DisconnectFtpClient(FtpClient ftp) {
   DisconnectFtpClient(ftp, true);
  }
  public static void DisconnectFtpClient(FtpClient ftp, bool print) {
   try {
    // Clients that are null, disconnected or already disconnecting are skipped.
    if (ftp != null && ftp.State != FtpClientState.Disconnected && ftp.State != FtpClientState.Disconnecting) {
     try {
      if (print) TraceLine("Disconnecting ftp...");
      ftp.Disconnect();
      if (print) Trace("complete");
     }
     catch (Exception e) {
      // print controls only the progress text; the error itself is still traced, without a report.
      if (print) Trace("failed (error below)");
      TraceError(e, false);
     }
    }
   }
   catch (Exception) {
    //not too much we can do here
    //be silent
   }
  }



  public static FtpClient GetFtpClient(DeployConfig config) {
   return GetFtpClient(config, true, true);
  }
  public static FtpClient GetFtpClient(DeployConfig config, bool enterRoot, bool allowSave) {
   return GetFtpClient(config, enterRoot, allowSave, true);
  }
  public static FtpClient GetFtpClient(DeployConfig config, bool enterRoot, bool allowSave, bool print) {
   //this method creates a valid FtpClient connection to the server. It will check if the password is cached and try
   //to use that, but if it fails, it will prompt the user for a valid password and ensure this client is valid
   //before returning it.
   try {
    if (print) TraceLine("Connecting ftp...");
    FtpClient client = new FtpClient();
    // The clamp changes the config itself, so the raised value is stored if the config is saved
    // below.
    if (config.FtpTimeout < 5)
     config.FtpTimeout = 5; //never allow less than 5 seconds                

    client.KeepAliveInterval = 900; //15 minutes
    client.Timeout = config.FtpTimeout;
    client.PassiveTransfer = config.FtpPassive;
    // The shared reply log is cleared and the handler attached before connecting, so the server
    // greeting becomes the first entry.
    replyLog.Clear();
    client.ReplyReceived += new ReplyReceivedEventHandler(client_ReplyReceived);
    IPAddress ip = null;
    // A literal IP address is connected through an endpoint; anything else is passed as a host
    // name.
    bool isIP = IPAddress.TryParse(config.FtpServer, out ip);
    if (isIP) {
     var ipEndPoint = new IPEndPoint(ip, config.FtpPort);
     client.Connect(ipEndPoint);
    }
    else {
     client.Connect(config.FtpServer, config.FtpPort);
    }

    // A null return means the login failed or the password prompt was cancelled.
    bool loginGood = EnsureLogin(client, config); //this will automatically prompt them if needed
    if (!loginGood) {
     if (print) Trace("credentials are incorrect");
     return null;
    }

    // The folder the server puts the user in after login is stored as FtpRemoteInitial, which
    // StripInitialFtp later removes from remote paths; backslashes become "/" to match
    // CombineRemotePaths.
    string rootFolder = client.GetCurrentFolder().Replace("\\", "/");
    config.FtpRemoteInitial = rootFolder;
                  
    try {
     // A server that rejects SYST still gets the project root entered below.
     try {
      string sysResp = client.SendCustomCommand("SYST").Trim();
      if (!String.IsNullOrEmpty(sysResp)) config.FtpServerOs = sysResp;
     }
     catch (Exception) { }
     
     if (enterRoot) {
      try {
       client.ChangeCurrentFolder(config.FtpRemotePathFull);
      }
      catch (Exception folderEx) {
       // Only a missing project root stops the connection; any other error entering the folder is
       // ignored and the client is returned from its current folder.
       if (Functions.ValidateFtpMessage(folderEx.Message, FtpMessage.ItemMissing)) {
        string errMsg = "The project root directory you specified doesn't exist.\n\nPlease edit your deployment config settings to continue.";
        MessageBox.Show(errMsg, "Dispatch FTP Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        if (print) Trace("project root missing");
        return null;
       }
      }
     }
    }//too bad - silently fail - not required
    catch (Exception) { }

    // Detaching here stops later commands on this client from adding to the shared log.
    client.ReplyReceived -= new ReplyReceivedEventHandler(client_ReplyReceived);

    //get what type of ftp server os this is
    if (replyLog.Count > 0 && replyLog[0] != null) {
     // Keeps the greeting without the word "ready": "220 FTP server ready" becomes "220 FTP
     // server".
     config.FtpServerType = replyLog[0].Replace("ready", "").Trim();
    }

    try {
     // Saving happens only after a successful login, so values such as a newly entered password or
     // the server type are written only once they are known to work.
     if (allowSave && !String.IsNullOrEmpty(config.SavePath))
      config.Save(); //the config info may be valid and needs saving now
    }
    catch (Exception) { } //not a big problem - will just come up as unvalidated next time

    if (print) Trace("connected");
    return client;
   }
   catch (Exception e) {
    // The first matching branch decides the exception type. Timeouts and socket errors become
    // FtpException, and permission and credential messages become ConfigurationException. A
    // missing item becomes FileNotFoundException. The phrase checks read the outer exception's
    // message.
    Exception deepestEx = TalleZa.Library.Functions.GetDeepestException(e);
    Trace("failed - {0}", deepestEx.Message);

    //error connecting to server, show appropriate error message
    if (deepestEx is System.Configuration.ConfigurationException) {
     throw;
    }
    else if (deepestEx is FtpTimeoutException) {
     throw new FtpException("Unable to connect to FTP server.");
    }
    else if (deepestEx is System.Net.Sockets.SocketException) {
     throw new FtpException(deepestEx.Message); //this retains the orig exception message
    }
    else if (Functions.ValidateFtpMessage(e.Message, FtpMessage.InvalidPerms)) {
     throw new System.Configuration.ConfigurationException("The directory specified in the remote path was denied access.");
    }
    else if (Functions.ValidateFtpMessage(e.Message, FtpMessage.InvalidCredentials)) {
     throw new System.Configuration.ConfigurationException("Invalid username or password.");
    }
    else if (Functions.ValidateFtpMessage(e.Message, FtpMessage.ItemMissing)) {
     throw new FileNotFoundException("Could not find root directory.");
    }

    throw e; //more unique error - let the caller decide what to do
   }
  }
  /// <summary>
  /// Callers get null either from a caught exception, which is shown in a message box first, or
  /// from GetFtpClient's own null returns for a failed login or a missing project root.
  /// </summary>
  internal static FtpClient GetFtpClientSafe(DeployConfig config, bool enterRoot, bool allowSave, bool print) {
   try {
    return GetFtpClient(config, enterRoot, allowSave, print);
   }
   catch (Exception e) {
    string msg = String.Format("Unable to connect to server - {0}", e.Message);
    MessageBox.Show(msg, "Dispatch Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
    return null;
   }
  }

  /// <summary>
  /// The password comes from the config when it is saved and not empty. Otherwise it comes from the
  /// session cache, keyed by the lower-cased project path, and failing that from a prompt. An empty
  /// result means the prompt was cancelled and returns false. A good login stores the password in
  /// the config or the cache. On bad credentials both are cleared, and unsaved-password projects
  /// prompt again by recursion until success or cancel.
  /// </summary>
  private static bool EnsureLogin(FtpClient client, DeployConfig config) {
   try {
    string pass = config.FtpPassword;
    string projPathLower = config.ProjectPath.ToLower();

    // When passwords are not saved, a password already in the config is still used unless the
    // cache holds one for this project.
    if (String.IsNullOrEmpty(pass) || !config.SavePassword) {
     //see if we happen to have it cached this session - just to prevent pain
     if (!config.SavePassword && Stons.PasswordCache.ContainsKey(projPathLower)) {
      pass = Stons.PasswordCache[projPathLower];
     }

     //if we still don't have it, we have to prompt
     if (String.IsNullOrEmpty(pass)) {
      pass = PromptForFtpPassword();
     }

     if (String.IsNullOrEmpty(pass)) //if they cancelled the prompt
      return false;
    }

    try {
     client.Login(config.FtpUserID, pass);

     if (config.SavePassword)
      config.FtpPassword = pass;
     else {
      //its valid - save it in the cache so we don't have to keep prompting
      if (Stons.PasswordCache.ContainsKey(projPathLower)) {
       Stons.PasswordCache[projPathLower] = pass;
      }
      else {
       Stons.PasswordCache.Add(projPathLower, pass);
      }
     }
     return true;
    }
    catch (FtpException ex) {
     if (Functions.ValidateFtpMessage(ex.Message, FtpMessage.InvalidCredentials)) {
      MessageBox.Show("The login credentials you provided are incorrect.", "Dispatch Invalid Login", MessageBoxButtons.OK, MessageBoxIcon.Stop);

      //remove from cache if its there so it doesn't keep failing
      if (Stons.PasswordCache.ContainsKey(projPathLower)) {
       Stons.PasswordCache.Remove(projPathLower);
      }

      config.FtpPassword = null;
      if (!config.SavePassword)
       return EnsureLogin(client, config);
      else return false;
     }
    }
   }
   catch (Exception e) {
    TraceError("Ensuring ftp login", e, true);
   }
   
   return false;
  }

   private static string PromptForFtpPassword() {
    // The prompt is shown on the UI thread, which owns the windows; a worker thread waits for it.
    if (Stons.SolutionControl.InvokeRequired)
     return (string)Stons.SolutionControl.Invoke(new Func<string>(PromptForFtpPassword));
    // Returns null on cancel, which EnsureLogin treats as the user giving up.
    using (PasswordForm promptForm = new PasswordForm()) {
     promptForm.StartPosition = FormStartPosition.CenterScreen;
     DialogResult choice = promptForm.ShowDialog();
     if (choice == DialogResult.OK) {
      return promptForm.Password;
     }
     else
      return null;
    }
   }

  private static void client_ReplyReceived(object sender, ReplyReceivedEventArgs e) {
   // Receives every server reply only while GetFtpClient has the handler attached.
   replyLog.Add(e.Reply.Message);
  }
  /// <summary>
  /// Drops lines whose trimmed text starts with "logged in", in any case, and joins the remaining
  /// trimmed lines with newlines; "Welcome\nLogged in as x" gives "Welcome".
  /// </summary>
  private static string TrimOutLoginData(string serverType) {
   StringReader sr = new StringReader(serverType);
   string line = "";
   StringBuilder b = new StringBuilder();
   while (line != null) {
    line = sr.ReadLine();
    if (line == null) break;
    if (!line.Trim().ToLower().StartsWith("logged in")) {
     if (b.Length != 0) b.Append(Environment.NewLine);
     b.Append(line.Trim());
    }
   }
   return b.ToString();
  }

  /// <summary>
  /// Shared by all callers, filled by client_ReplyReceived and read once per GetFtpClient call.
  /// </summary>
  private static List<string> replyLog = new List<string>();

  #region Functions - misc

  internal static string GetVersion() {
   return Assembly.GetExecutingAssembly().GetName().Version.ToString();
  }
  /// <summary>
  /// Get the project path of an EnvDTE project
  /// </summary>
  /// <param name="project">EnvDTE Project</param>
  internal static string GetProjectPath(EnvDTE.Project project) {
   try {
    // Trailing separators are removed, so "C:\\Site\\" becomes "C:\\Site", which IsUnderNode needs
    // because it appends its own separator.
    return project.Properties.Item("Fullpath").Value.ToString().TrimEnd(Path.DirectorySeparatorChar);
   }
   catch (Exception) {
    //probably cpp project
    return null;
   }
  }

  /// <summary>
  /// Maps each property name to its value as a string, with null values kept as null. Unreadable
  /// items and any name that is already present throw inside the loop and are skipped.
  /// </summary>
  private static Dictionary<string, string> GetProjectProperties(EnvDTE.Properties properties) {
   Dictionary<string, string> output = new Dictionary<string, string>();
   if (properties == null) return output;
   for (int i = 1; i < properties.Count; i++) {
    try {
     if (properties.Item(i) == null) continue;
     string v = null;
     if (properties.Item(i).Value != null) v = properties.Item(i).Value.ToString();
     output.Add(properties.Item(i).Name, v);
    }
    catch (Exception) { /* missing item exception - swallow */}
   }//end for i to projects.count
   return output;
  }



  internal static void FocusToolWindow() {
   try {
    // Errors, including a frame that is not an IVsWindowFrame, are caught and traced without a
    // report.
    IVsWindowFrame windowFrame = Stons.ToolWindowPane.Frame as IVsWindowFrame;
    int onScreen;
    windowFrame.IsOnScreen(out onScreen);
    windowFrame.Show();
   }
   catch (Exception e) {
    TraceError("Showing tool window", e, false);
   }
  }

  #region Functions - misc - string replacement

  /// <summary>
  /// The read-only flag is cleared by setting all attributes to Normal. The search text is escaped,
  /// so it matches literally and case-sensitively. A file without a match is left unwritten and
  /// still counts as success. Errors are traced with a report offered and return false.
  /// </summary>
  public static bool ReplaceInFile(string filePath, string lookFor, string replaceWith) {
   bool success = false;

   //remove READONLY from the file if it exists
   FileAttributes att = File.GetAttributes(filePath);
   if ((att & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
    try {
     File.SetAttributes(filePath, FileAttributes.Normal);
    }
    catch (Exception e) {
     Functions.TraceError("Removing ReadOnly for string replacement", e, true);
     return false;
    }
   }

   try {
    string contents = null;

    Regex regex = new Regex(Regex.Escape(lookFor));
    using (TextReader r = File.OpenText(filePath)) {
     contents = r.ReadToEnd();
    }

    Match match = regex.Match(contents);
    int diff = 0;
    // Match indexes refer to the original text, so each replacement shifts later positions by this
    // amount. With "aXbX", "X" and "YY" the change is +1: the second match at 3 is replaced at 4,
    // giving "aYYbYY".
    int lengthChange = replaceWith.Length - lookFor.Length;

    if (match.Success) {
     Trace("replacing string");
     StringBuilder output = new StringBuilder(contents);
     do {
      output.Remove(match.Index + diff, match.Length);
      output.Insert(match.Index + diff, replaceWith);
      diff += lengthChange;
      match = match.NextMatch();
     } while (match.Success);

     using (TextWriter writer = File.CreateText(filePath)) {
      writer.Write(output.ToString());
     }

     Functions.Trace(" - done...");
     success = true;
    }
    else {
     success = true; //wasn't found is considered "success"
    }
   }
   catch (Exception e) {
    Functions.Trace(" - failed");
    Functions.TraceError("Replace in file", e, true);
    success = false;
   }

   return success;
  }
  #endregion Functions - misc - string replacement



  #endregion Functions - misc






  internal static string CombineRemotePaths(string pre, string post) {
   // Joins with "/", turns backslashes into "/" and collapses doubled slashes in two passes;
   // "/www/" and "img\\a.png" give "/www/img/a.png".
   string path = pre + "/" + post;
   return FixRemoteSlashes(path).Replace("//", "/");
  }

  private static string FixRemoteSlashes(string fp) {
   return fp.Replace("\\", "/").Replace("//", "/");
  }

  public static bool IsDotted(string workingDir) {
   // True for strings made only of dots and slashes that start with a dot, such as ".", "./" or
   // "../..". ".git" and "/" give false.
   if (workingDir.StartsWith(".") && workingDir.Trim("./".ToCharArray()).Trim() == String.Empty)
    return true;
   return false;
  }

 }


}//end namespace
