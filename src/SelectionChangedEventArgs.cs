/*
 * Carries the selected item's path to SelectionChanged handlers; the path may be null.
 */
using System;

namespace TalleZa.Packages.Dispatch 
{
	public sealed class SelectionChangedEventArgs: EventArgs 
	{
		string filePath;

		public SelectionChangedEventArgs(string path) 
		{
			filePath = path;
		}

		public string FilePath 
		{
			get { return filePath; }
			set { filePath = value; }
		}
	}
}
