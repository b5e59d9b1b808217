/*
 * Drives an automated test run of a simulation player and logs what happens. Play switches global
 * settings into testing mode and subscribes to the player's step, exception and end-of-stream
 * events. Each step waits while a machine simulation's move length calculator runs, then logs the
 * new position, and caught exceptions go to the sim logger. At stream end the player
 * fast-forwards. One action then logs reports and stocks, unsubscribes, raises Finished and
 * disposes both loggers, and a second asks the window to close on the UI thread. Both loggers are
 * optional and are reached only through Match.
 */
namespace UBVS.Model.ATF
{
	using System;
	using System.Threading;
	using System.Windows.Threading;

	using UBVS.App;
	using UBVS.MeldeRix;
	using UBVS.MeldeRix.Util;
	using UBVS.ViewModels;
	using UBVS.WpfUtils;

	public class AtfPlayer
	{
		private readonly MainViewModel mainViewModel;

		private readonly WpfContext uiContext;

		private readonly ISimulationPlayer player;

		/// <summary>
		/// Takes each step's position and each caught exception; it is disposed when the stream
		/// ends.
		/// </summary>
		private readonly Optional<AtfSimLogger> simLogger;

		/// <summary>
		/// Takes reports and stocks once, at stream end, and is then disposed.
		/// </summary>
		private readonly Optional<AtfCutLogger> cutLogger;

		public event EventHandler Finished;

		public AtfPlayer(MainViewModel mainViewModel, WpfContext uiContext, ISimulationPlayer player, Optional<AtfSimLogger> simLogger, Optional<AtfCutLogger> cutLogger)
		{
			this.mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
			this.uiContext = uiContext ?? throw new ArgumentNullException(nameof(uiContext));
			this.player = player ?? throw new ArgumentNullException(nameof(player));
			this.simLogger = simLogger;
			this.cutLogger = cutLogger;
		}

		public void Play()
		{
			// The global flags are set before subscribing so they hold for the whole run; calling
			// Play twice would attach every handler twice.
			UbvsExceptionHandler.TestingModeOn = true;
			UbvsIniParams.QualityDrawBackgroundEnabled = false;
			UbvsIniParams.QualityDrawOnZoomEnabled = false;
			player.DidStep += Player_DidStep;
			player.ExceptionHandling.ExceptionCaught += ExceptionHandling_ExceptionCaught;
			player.DataStreamFinished += Player_DataStreamFinished;
		}

		private void Player_DataStreamFinished(object sender, EventArgs e)
		{

			if (mainViewModel.IsMachineSimulation)
			{
				// Spins, yielding the thread, until the calculator stops, so fast-forward and
				// logging run against finished move lengths; other simulation types skip the wait.
				while (player.Simulation.SimulationData.MachineMoveLengthCalculator.IsRunning)
				{
					Thread.Yield();
				}
			}

			player.FastForward();

			player.PerformAction(true, () =>
			{
				cutLogger.Match(x =>
				{
					if (mainViewModel.SimulationViewModel.ReportViewModel.HasValue)
					{
						// The list is refreshed on the UI thread, pending report items are
						// awaited, then it is refreshed again, so the logged reports include items
						// queued before the wait.
						uiContext.Invoke(() => mainViewModel.SimulationViewModel.ReportViewModel.Value.UpdateListView());

						mainViewModel.SimulationViewModel.ReportViewModel.Value.ReportItemsUpdateQueue.WaitCurrent();
						uiContext.Invoke(() => mainViewModel.SimulationViewModel.ReportViewModel.Value.UpdateListView());
						x.LogReports(mainViewModel.SimulationViewModel.ReportViewModel.Value);
					}

					x.LogStocks(mainViewModel.SimulationViewModel.data.simulation);
				});

				// Handlers come off before Finished and disposal, so no later step or exception
				// reaches a disposed logger.
				player.DidStep -= Player_DidStep;
				player.ExceptionHandling.ExceptionCaught -= ExceptionHandling_ExceptionCaught;
				player.DataStreamFinished -= Player_DataStreamFinished;

				Finished?.Invoke(this, EventArgs.Empty);

				simLogger.Match(x => x.Dispose());
				cutLogger.Match(x => x.Dispose());
			});

			// Handed over after the cleanup action; the UI work runs asynchronously at Normal
			// priority, and its operation goes to the global exception handler.
			player.PerformAction(true, () =>
			{
				ExceptionHandler.GlobalInstance.HandleExceptionWithContinuation(uiContext.InvokeAsync(() =>
				{
					mainViewModel.WindowViewModel.RequestClose();
					mainViewModel.EventListener?.FireOnDumpFinished();
				}, DispatcherPriority.Normal));
			});
		}

		private void ExceptionHandling_ExceptionCaught(object sender, Exception caughtException)
		{
			simLogger.Match(x => x.LogException(caughtException));
		}

		private void Player_DidStep(object sender, SimulationStepEventArgs e)
		{
			if (mainViewModel.IsMachineSimulation)
			{
				while (player.Simulation.SimulationData.MachineMoveLengthCalculator.IsRunning)
				{
					Thread.Yield();
				}
			}

			simLogger.Match(x => x.LogStep(e.NewPosition));
		}
	}
}
