namespace TalleZa.Packages.Dispatch
{
	/// <summary>
	/// How a web project is built before its output can be published.
	/// </summary>
	public enum CompilationMode {
		
		/// <summary>
		/// In-place compilation, no special measures required.
		/// </summary>
		InPlaceCompilation,

		/// <summary>
		/// Fingerprinted/procompiled.  
		/// </summary>
		PreCompilation,

		/// <summary>
		/// WAP.
		/// </summary>
		WebApplicationProject
	}
}
