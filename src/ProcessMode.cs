/*
 * Lists the operations a process can be in, with None as default.
 */
namespace TalleZa.Packages.Dispatch
{
	internal enum ProcessMode 
	{
		None,
		Uploading,
		DeleteRemoteItems,
		DownloadingRemoteItems,
		RefreshingRemoteView,
		RenamingRemoteItem,
		CompareLocal,
		CompareRemote,
		RefreshSolution
	}
}
