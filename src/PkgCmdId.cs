namespace TalleZa.Packages.Dispatch
{
    /// <summary>
    /// Helper class that encapsulates all CommandIDs uses by this package.
    /// </summary>
    static class PkgCmdId
    {
		#region Menu IDs
		/// <summary>
		/// These values must match the menu and command identifiers in the package's command table,
		/// or the shell cannot route them.
		/// </summary>
		public const int IDM_PaneToolbar = 0x101;
		public const int IDM_OptionsMenu = 0x102;
		public const int IDM_TreeContextProject = 0x103;
		/// <summary>
		/// IDM_MainMenu is 0x134, out of sequence with the other menu IDs; keep it matching the
		/// command table.
		/// </summary>
		public const int IDM_MainMenu = 0x134;
		public const int IDM_TreeContextRemote = 0x105;
		#endregion;

		#region Toolbar Commands

        /// <summary>
        /// Command IDs are unique within the package's command set; a duplicate would send two menu
        /// entries to the same handler.
        /// </summary>
        public const int cmdidWindowWebProjContext				= 0x2001;

		/// <summary>
		/// General upload action.
		/// </summary>
		public const int cmdidUploadItems						= 0x2002;

		/// <summary>
		/// General compare with remote.
		/// </summary>
		public const int cmdidCompareRemote						= 0x2003;

		/// <summary>
		/// General compare with local.
		/// </summary>
		public const int cmdidCompareLocal						= 0x2004;

		/// <summary>
		/// Refresh the web view.
		/// </summary>
		public const int cmdidRefresh							= 0x2005;

		/// <summary>
		/// View options.
		/// </summary>
		public const int cmdidOptions							= 0x2006;

		/// <summary>
		/// Uncommented toolbar commands keep their values in sequence from 0x2007 to 0x2009.
		/// </summary>
		public const int cmdidResetLocalTimes					= 0x2007;

		public const int cmdidEditDeployConfig					= 0x2008;

        public const int cmdidStop                                = 0x2009;

		#endregion

		#region Context Commands
		/// <summary>
		/// Context commands start at 0x2011, leaving room after the toolbar range.
		/// </summary>
		public const int cmdidWindowMainMenu					= 0x2011;
		public const int cmdidActiveWapItem						= 0x2012;


		/// <summary>
		/// Upload the active folder in the remote view.
		/// </summary>
		public const int cmdidUploadSelectedFolder				= 0x2013;

		/// <summary>
		/// Change the view method of the treeview to linear list.
		/// </summary>
		public const int cmdidChangeViewLinear					= 0x2014;

		/// <summary>
		/// Toggle auto-uncheck state.
		/// </summary>
		public const int cmdidToggleAutoUncheck					= 0x2015;

		/// <summary>
		/// Add a deployment configuration.
		/// </summary>
		public const int cmdidAddDeployConfig					= 0x2016;

		/// <summary>
		/// About.
		/// </summary>
		public const int cmdidAbout								= 0x2017;

		/// <summary>
		/// Donate.
		/// </summary>
		public const int cmdidDonate							= 0x2018;

		/// <summary>
		/// Check for updates.
		/// </summary>
		public const int cmdidCheckForUpdate					= 0x2019;

		/// <summary>
		/// Submit a bug.
		/// </summary>
		public const int cmdidReportBug							= 0x2020;

		/// <summary>
		/// Upload the active project item.
		/// </summary>
		public const int cmdidUploadActiveItem					= 0x2021;

		/// <summary>
		/// Show help.
		/// </summary>
		public const int cmdidHelp								= 0x2022;

		/// <summary>
		/// Enter product activation code.
		/// </summary>
		public const int cmdidEnterLicense						= 0x2023;

		/// <summary>
		/// From 0x2020 on, the values skip 0x201A to 0x201F, so they are not contiguous with
		/// 0x2019.
		/// </summary>
		public const int cmdidShowOptions						= 0x2024;

		public const int cmdidRefreshRemote						= 0x2025;

		public const int cmdidDownloadRemote					= 0x2026;

		public const int cmdidRenameRemote						= 0x2027;

		public const int cmdidDeleteRemote						= 0x2028;

		public const int cmdidShowRemote						= 0x2029;

		public const int cmdidHideRemote						= 0x2030;

		public const int cmdidWindowToolbar						= 0x2031;

		public const int cmdidShowSolEx							= 0x2032;

		public const int cmdidWindowWapProjContext				= 0x2033;
		#endregion
	}
}
