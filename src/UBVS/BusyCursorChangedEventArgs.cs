using System;
using System.Linq;

namespace UBVS
{
	public class BusyCursorChangedEventArgs : EventArgs
	{
		public BusyCursorChangedEventArgs(bool isBusy, bool isUiBlocked)
		{
			IsBusy = isBusy;
			IsUiBlocked = isUiBlocked;
		}

		public bool IsBusy { get; set; }
		/// <summary>
		/// Set when input was blocked as well as the cursor changed.
		/// </summary>
		public bool IsUiBlocked { get; set; } // did we block the gui to prevent the user from messing with stuff
	}
}
