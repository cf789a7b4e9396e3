namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// Provides where an item exists, locally and/or remotely.
	/// </summary>
	public enum ItemStatus {
		/// <summary>
		/// The item has not been compared with the server yet; the first value, so every new
		/// remote item starts as New.
		/// </summary>
		New,

		/// <summary>
		/// The item does not exist remotely, but does exist locally.
		/// </summary>
		ExistsLocallyNotRemotely,

		/// <summary>
		/// The item exists, both remotely and locally.
		/// This does not guarantee a complete comparison result; simply that the item is
		/// at least known to both local and remote associations.
		/// </summary>
		ExistsLocallyAndRemotely,

		/// <summary>
		/// The item does not exist locally, but does exist remotely.
		/// </summary>
		ExistsRemotelyNotLocally
	}
}
