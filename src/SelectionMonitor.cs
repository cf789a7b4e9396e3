/*
 * Subscribes to Visual Studio shell selection events on construction and turns each selection
 * change into a SelectionChanged event carrying the selected item's canonical path. Raising is off
 * until EnableRaisingEvents is set to true, so subscribers receive nothing before that. Dispose
 * removes the shell subscription using the cookie returned when it was made.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Shell.Interop;

namespace TalleZa.Packages.Dispatch
{
	public sealed class SelectionMonitor: IVsSelectionEvents
	{
		public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs args);

		public SelectionMonitor(IServiceProvider serviceProvider) 
		{
			monitorSelection = (IVsMonitorSelection) (serviceProvider.GetService(typeof(SVsShellMonitorSelection)));
			// The cookie returned here is the only handle Dispose has for unsubscribing.
			monitorSelection.AdviseSelectionEvents(this, out dwCookie);
		}

		public void Dispose() 
		{
			if (monitorSelection != null) 
			{
				monitorSelection.UnadviseSelectionEvents(dwCookie);
			}
		}

		public bool EnableRaisingEvents 
		{
			get 
			{
				return enableRaisingEvents;
			}
			set 
			{
				enableRaisingEvents = value;
			}
		}

		string GetStringProperty(__VSHPROPID prop, uint itemId, IVsHierarchy pHierNew) 
		{
			Object value;			

			pHierNew.GetProperty(itemId, (int) prop, out value);

			if (value != null) 
			{
				return value.ToString();
			}

			return "";
		}

		/// <summary>
		/// Does nothing unless a handler is attached and raising is enabled. A null hierarchy is
		/// reported as the path sln, and trailing backslashes are trimmed, so C:\Site\ becomes
		/// C:\Site. An unresolved canonical name is passed on as null.
		/// </summary>
		void OnSelectionChanged(IVsHierarchy pHierNew, uint itemId) {
			if (selectionChanged != null && enableRaisingEvents) 
			{
				string path = null;

				if (pHierNew != null) 
				{
					pHierNew.GetCanonicalName(itemId, out path);
				}
				else 
				{
					path = "sln";
				}

				if (path != null) 
				{
					path = path.TrimEnd("\\".ToCharArray());
					selectionChanged(this, new SelectionChangedEventArgs(path));
				}
				else 
				{
					selectionChanged(this, new SelectionChangedEventArgs(null));
				}
			}
		}

		public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive) 
		{
			return 1;
		}

		public int OnElementValueChanged(uint elementid, Object varValueOld, Object varValueNew) 
		{
			return 1;
		}

		public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew) 
		{			
			OnSelectionChanged(pHierNew, itemidNew);
			return 1;
		}

		public event SelectionChangedEventHandler SelectionChanged 
		{
			// Synchronized accessors lock the instance so concurrent subscribe and unsubscribe
			// calls do not lose handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { selectionChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { selectionChanged -= value; }
		}

		SelectionChangedEventHandler selectionChanged;
		bool                         enableRaisingEvents;
		IVsMonitorSelection          monitorSelection;
		uint                         dwCookie;
	}
}
