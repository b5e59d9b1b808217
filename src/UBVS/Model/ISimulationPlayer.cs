using System;
using System.ComponentModel;
using System.Windows;
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using MeldeRix.Util;
using VELDEREL.Model;

namespace UBVS.Model
{
	/// <summary>
	/// Drives simulation playback, seeking and stopping for one simulation.
	/// </summary>
	public interface ISimulationPlayer
	{
		IExceptionHandler ExceptionHandling { get; }

		bool LoopSimulation { get; set; }

		/// <summary>
		/// Can be swapped at runtime through ChangeRegulator.
		/// </summary>
		IRegulator Regulator { get; }

		SimulationPosition SimulatedPosition { get; }
		/// <summary>
		/// Target position, which may be ahead of SimulatedPosition while playback is running.
		/// </summary>
		SimulationPosition SimulateToPosition { get; }

		ISimulation Simulation { get; }       


		event EventHandler DataStreamFinished;
		event EventHandler<SimulationStepEventArgs> DidStep;
		event EventHandler FinishedJob;
		event EventHandler<RedrawEventArgs> RedrawRequired;
		event CancelEventHandler ResetRequired;
		event EventHandler<SimulationStateEventArgs> SimulationStateChanged;


		/// <summary>
		/// An example of how the player is designed, modify regulator and simulation
		/// </summary>
		void ChangeRegulator(IRegulator r);

		void Dispose();

		void FastForward();

		/// <summary>
		/// Refresh, reload, restart simulation. Use this method when the underlying utility simulation or geometry data has changed.
		/// </summary>
		void Invalidate(bool requiresTriangulation);

		/// <summary>
		/// Runs the action on the player's owning thread, marshalling it there when called from
		/// another thread.
		/// </summary>
		void InvokeIfRequired(Action action);
		void InvokeIfRequired(Action<object> action, object param);

		/// <summary>
		/// Change position in simulation
		/// simulateForwardMotion: Used only when selecting Jump to position
		/// When user selects Jump to position and clicks OK, Call JumpTo(position, true)
		/// When user selects Jump to position or a row in GCODe and clicks Apply ( without clicking OK), Call JumpTo(position, false)
		/// </summary>
		void JumpTo(MeldeRix.SimulationPosition position, bool simulateForwardMotion);

		void JumpToPreviewPosition();

		/// <summary>
		/// In case where the simulation data is streamed move by move , the data stream has to be increased, i.e more moves have to be fed to the underlying simulation
		/// NextMove() handles the increment  of  the move while simualtion runs
		/// How this is precisely handled depends on the model
		/// </summary>
		void NextMove();

		/// <summary>
		/// When simulation is regulated move by move (Sim time). This should step to the end of the NC program
		/// </summary>
		void NextOperation();

		/// <summary>
		/// A call to this method will cause the simulation to stop, do your action, and then restart the simulation once your action returns
		/// </summary>
		void PerformAction(bool doNotCancelCurrentJob, Action action);

		void PerformPopInActionIfRequired(Action action);

		void Play();

		/// <summary>
		/// Shows a position without committing it; JumpToPreviewPosition commits the preview and
		/// PreviewReset abandons it.
		/// </summary>
		void PreviewPosition(MeldeRix.SimulationPosition position);
		void PreviewReset();

		// Used when the MC Apikey has changed , a reset when we simuate again will need to reset all cached values of the model
		void Reinstantiate();

		/// <summary>
		/// Only asks for a stop. The regulator's IsStopRequested reports the pending request.
		/// </summary>
		void RequestStop();

		void Reset();

		/// <summary>
		/// Resume the queue, is just a technicality
		/// </summary>
		void ResumeQueue();

		/// <summary>
		/// Cut stock is saved to file
		/// </summary>
		void SaveStockAsStl(string filePath, StockId stockId, float tolerance, TransformationMatrixManaged matrix);

		/// <summary>
		/// Simulation to be paused and queued after a while. Useful when loing processes comes in ( typically for an other model  shpuld change sim model)
		/// </summary>
		void StopQueue();

		/// <summary>
		/// Zooms the view to the given stock using the supplied bounding box.
		/// </summary>
		void ZoomStock(StockId stockId, BoundingBoxf bbox);
	}
}
