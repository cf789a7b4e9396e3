namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// Provides the IVsHierarchyItem types for clarity.
	/// </summary>
	public enum ProjectItemType {

		/// <summary>
		/// This is a file.
		/// </summary>
		File,

		/// <summary>
		/// This is a project folder.
		/// </summary>
		Directory,

		/// <summary>
		/// This is a project.
		/// </summary>
		Project,

		/// <summary>
		/// This is a solution.
		/// </summary>
		Solution
	}
}
