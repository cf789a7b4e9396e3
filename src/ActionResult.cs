namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// Defines the result of a data/remote system interaction.
	/// </summary>
	public enum ActionResult 
	{
		/// <summary>
		/// No result was given.
		/// </summary>
		None,
		
		/// <summary>Success.</summary>
		Success,

		/// <summary>
		/// Failure, as distinct from CatastrophicFailure.
		/// </summary>
		Failure,

		/// <summary>
		/// A critical error occurred during execution.
		/// </summary>
		CatastrophicFailure
	}
}
