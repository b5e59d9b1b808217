using System;
using UBVS.Views;

namespace UBVS.App
{
	/// <summary>
	/// Top-level interface to UBVS
	/// </summary>
	public interface IUbvsLauncher
	{
		/// <summary>
		/// Expected to be called before the other members.
		/// </summary>
		void Init(bool singleSession, string localeName, bool enableMessageBoxes);

		/// <summary>
		/// Closes the window and all associated sessions.
		/// </summary>
		void Close();

		/// <summary>
		/// Raised when user clicks the close this session button
		/// </summary> 
		event EventHandler WindowClosed;

		/// <summary>
		/// Closes the window and all associated sessions.
		/// </summary>
		void CloseWindow();

		/// <summary>
		/// Activates the UI. Moves UBVS to the front.
		/// </summary>
		void Activate();

		/// <summary>
		/// Starts a new simulation session.
		/// </summary>
		ISession StartSession();

		/// <summary>
		/// Starts a session from dump files instead of a live stream.
		/// </summary>
		ISession StartAtfSession(string pathToSimulationDumpFile, string pathToCutResultsDumpFile);

		MainWindow MainWindow { get; }

		IMultiSessionData MultiSessionData { get; }
	}
}
