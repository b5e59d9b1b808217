using System;

namespace UBVS
{
	/// <summary>
	/// Tracks nested busy sections; each EnterBusyArea is expected to be matched by a LeaveBusyArea
	/// with the same flag.
	/// </summary>
	public interface IBusyCursorContext
	{
		/// <summary>
		/// Signals the beginning of an operation blocking UI.
		/// EnterBusyArea and LeaveBusyArea calls will usually
		/// Influence the busy indicator/progress bar
		/// </summary>
		void EnterBusyArea(bool blocksUiThread);

		/// <summary>
		/// Signals the end of an operation blocking UI.
		/// EnterBusyArea and LeaveBusyArea calls will usually
		/// Influence the busy indicator/progress bar
		/// </summary>
		void LeaveBusyArea(bool blocksUiThread);

		/// <summary>
		/// All open EnterBusyArea() blocks are closed automatically
		/// when the first Text setter is called.
		/// </summary>
		void EnterAutoLeave();

		/// <summary>
		/// Occurs when busy cursor triggers change
		/// </summary>
		event EventHandler<BusyCursorChangedEventArgs> BusyCursorChanged;
	}
}
