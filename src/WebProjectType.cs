namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// Defines the type of web project at the current active instance.
	/// </summary>
	public enum WebProjectType {
		/// <summary>
		/// Unknown project type.
		/// </summary>
		Unknown,

		/// <summary>
		/// Web Site Project (File System-based)
		/// </summary>
		FileSystem,

		/// <summary>
		/// Web Site Project (IIS-based)
		/// </summary>
		IIS,

		/// <summary>
		/// Web Application Project
		/// </summary>
		WebApplication
	}
}
