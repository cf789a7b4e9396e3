namespace TalleZa.Packages.Dispatch {
    using System;
    using System.Collections.Generic;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// Process-wide shared state for the add-in session; every member is static, so an instance
    /// holds nothing and all callers see the same values until the process ends.
    /// </summary>
    internal class Stons {
        internal static string ActiveProjectPath;
        internal static bool DispatchVisible;
        internal static DTE2 Dte;
        internal static IVsUIShell Shell;
        internal static IVsOutputWindowPane OutputPane;
        internal static IVsWindowFrame OutputWindowFrame;
        internal static DispatchWindowPane ToolWindowPane;
        internal static SolutionControl SolutionControl;
        internal static OleMenuCommandService MenuService;
        internal static Settings Settings;
        internal static DispatchPackage Package;
        internal static Exception LastException;
        internal static string LastExceptionKey;
        internal static LicenseManager LicenseManager;
        internal static SolutionEvents Events;

        internal static string PurchaseUrl = "https://www.product-site.example/secure/purchase.aspx";
        internal static string HelpUrl = "http://www.product-site.example/help.aspx";
        internal static string UpdateConfigUrl = "http://www.product-site.example/resources/final_version_config.xml";
        internal static string PreReleaseUpdateConfigUrl = "http://www.product-site.example/resources/prerelease/final_version_config.xml";
        internal static Dictionary<int, OleMenuCommand> MenuCommands = new Dictionary<int, OleMenuCommand>();
        internal static string FtpLicenseKey = Resources.FtpKey;
        /// <summary>
        /// Starts as None until a process sets a mode; readers must handle None.
        /// </summary>
        internal static ProcessMode ProcessMode = ProcessMode.None;
        /// <summary>
        /// Entries live for the whole session in memory, and a plain Dictionary is not thread-safe,
        /// so concurrent access needs outside locking.
        /// </summary>
        internal static Dictionary<string, string> PasswordCache = new Dictionary<string, string>();
        internal static Dictionary<string, Guid> ProjectGuids = new Dictionary<string, Guid>();
        /// <summary>
        /// Keyed by the FtpMessage names below; each key maps to a list of messages, so several
        /// texts can share one category.
        /// </summary>
        internal static Dictionary<string, List<string>> FtpMessages = new Dictionary<string, List<string>>();

        public Stons() {
        }
    }

    /// <summary>
    /// Holds only static strings used as keys, so creating a value of this struct carries no data.
    /// </summary>
    internal struct FtpMessage {
        public static string InvalidPerms = "InvalidPerms";
        public static string InvalidSyntax = "InvalidSyntax";
        public static string InvalidCredentials = "InvalidCredentials";
        public static string ItemMissing = "ItemMissing";
        public static string ItemExists = "ItemExists";
        public static string ItemInUse = "ItemInUse";
    }
}
