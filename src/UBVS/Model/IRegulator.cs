using System;
using MeldeRix;
using MeldeRix.Util;
using VELDEREL.Model;

namespace UBVS.Model
{
	/// <summary>
	/// Controls playback pacing and stopping for a simulation player.
	/// </summary>
	public interface IRegulator
	{
		/// <summary>
		/// The speed at which the simulation is playing back at
		/// </summary>
		float Speed { get; set; }

		bool IsStopRequested { get; }

		bool IsRunning { get; }

		long ElapsedMilliseconds { get; }

		event EventHandler CustomRender;
		event EventHandler CustomFlush;
		event EventHandler<RequestStopEventArgs> CustomIsStopRequested;
		event EventHandler<SimulationStateEventArgs> SimulationStateChanged;

		/// <summary>
		/// Regulates the playback(forward or backwards) and rendering of the simulation step
		/// </summary>
		/// <param name="currentMove">The last move that was started playback of</param>
		/// <param name="fastForward">True if the user asked for a FastForward for or from the end</param>
		/// <param name="IsComplete">True if the operation was completed</param>
		/// <returns>
		/// The moveId that should be actively simulated if the simulation has been cancelled early, otherwise
		/// the Optional will be empty
		/// </returns>
		Optional<SimulationPosition> Regulate(SimulationPosition currentMove, bool fastForward, bool IsComplete, bool gpuSim);

		/// <summary>
		/// Call before Regulate to set the starting position.
		/// </summary>
		void Init(SimulationPosition startingPosition);
		void Stop(SimulationConditions condition);
	}
}
