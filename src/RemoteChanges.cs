namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// Provides info about a single remote change.
	/// </summary>
	public struct ProjectChangeItem 
	{
		/// <summary>
		/// ItemPath identifies the item that ChangeType describes.
		/// </summary>
		public ProjectChangeType ChangeType;
		public string            ItemPath;
	}

	/// <summary>
	/// Provides info about what type of change ocurred.
	/// </summary>
	public enum ProjectChangeType 
	{
		/// <summary>
		/// File and directory changes are separate kinds, so handlers can tell them apart.
		/// </summary>
		AddedFile,
		RemovedFile,
		RenamedFile,
		AddedDirectory,
		RemovedDirectory,
		RenameDirectory
	}
}
