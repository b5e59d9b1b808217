using MeldeRix.Streaming.Model;
using MeldeRix;

namespace UBVS.App
{
	/// <summary>
	/// Represents a DynaCut session. Use a session to send data from 
	/// e.g. Dorriria via the streaming API using Dorriria.Streaming .dlls
	/// to DynaCut. MC's MoldVisualization module uses this.
	/// </summary>
	public interface ISession
	{
		/// <summary>
		/// Returns the setup stream of the session. Use this to start 
		/// translating streaming API calls from e.g. Dorriria to 
		/// UBVS API calls.
		/// </summary>
		ISimulationStream GetSetupStream();

		/// <summary>
		/// Returns an stream object that can be used to handle appended operations.
		/// GetSetupStream() should have been called before this one.
		/// </summary>
		ISimulationStream GetOperationsAppendingStream();

		/// <summary>
		/// Indicates if this session is still alive.
		/// </summary>
		bool IsAlive();
	}
}
