namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// Represents the state of a tree node by containing the remote item 
	/// it is viewing and the current state of the tree view node attached to it.
	/// </summary>
	public struct TreeNodeState 
	{
		/// <summary>
		/// A value type, so copies do not share state; changes must be written back to take effect.
		/// </summary>
		public RemoteItem RemoteItem;
		public bool		  Checked;
		public bool       Expanded;
		public bool       Selected;
	}
}
