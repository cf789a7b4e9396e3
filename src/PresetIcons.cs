namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// Defines preset icon indicies for class list image lists,
	/// which all FileSystem3000 clients share.
	/// </summary>
	public enum PresetIcons 
	{
		/// <summary>
		/// Image list indices; the matching images must sit at these positions in every image list
		/// that uses them.
		/// </summary>
		Solution = 0,
		Directory = 1,
		Unknown = 2
	}
}
