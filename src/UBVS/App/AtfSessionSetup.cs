using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using MeldeRix;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.Model.ATF;
using UBVS.ViewModels;
using UBVS.WpfUtils;
using VELDEREL.Model;
using VELDEREL.Model.ATF;

/// <summary>
/// This class is only used for debugging, (or when exernal tests are done)
/// Currently automated tests are done from the Dorriria perspective because has
/// a better overview over the created results.
///
/// This class can be used to debug specific data by modifying the resulting welrivik2 files.
/// </summary>
namespace UBVS.App
{
    /// <summary>
    /// Drives a test run: hooks the player, optionally dumps step and cut results to files, then
    /// closes the main window.
    /// </summary>
    public class AtfSessionSetup : MarshalByRefObject, ISessionSetup
    {
        private readonly string pathToSimulationDumpFile;
        private readonly string pathToCutResultsDumpFile;

        private IMainViewModel mainViewModel;
        private WpfContext uiContext;
        private ISimulationPlayer player;

        private Optional<AtfSimLogger> simLogger;
        private Optional<AtfCutLogger> cutLogger;

        public bool IsFinished { get; private set; }

        public bool RunPlayIgnoreIni { get; set; }

        public AtfSessionSetup(string pathToSimulationDumpFile, string pathToCutResultsDumpFile)
        {
            RunPlayIgnoreIni = false;
            IsFinished = false;
            this.pathToSimulationDumpFile = pathToSimulationDumpFile;
            this.pathToCutResultsDumpFile = pathToCutResultsDumpFile;
        }

        public void Setup(IMainViewModel mainViewModel, ISimulationStreamEvents simulationStreamEvents, WpfContext wpfContext)
        {
            // ATF needs to run in FastMode
            mainViewModel.SimulationData.ATFMode = true;
            // ATF mode is set even when there is no simulation view model; the rest of setup is
            // then skipped and no dumps are written.
            if (mainViewModel.SimulationViewModel == null)
                return;

            // This affects the exception handling, we should throw on exceptions *if specified by the ini*
            UbvsExceptionHandler.TestingModeOn = true;
            // In ATF/Testing mode, certain optimizations need to be turned off.
            UbvsIniParams.QualityDrawBackgroundEnabled = false;
            UbvsIniParams.QualityDrawOnZoomEnabled = false;
            // Avoid ATF crash because of surface/material count.
            mainViewModel.SimulationData.Settings.ToDefaults();
            this.mainViewModel = mainViewModel;
            uiContext = wpfContext;

            var dataModel = mainViewModel.SimulationViewModel.data;
            player = dataModel.player;
            player.DidStep += Player_DidStep;
            player.ExceptionHandling.ExceptionCaught += ExceptionHandling_ExceptionCaught;
            player.DataStreamFinished += Player_DataStreamFinished;

            // Loggers exist only when ini logging is on and a dump path was given; otherwise the
            // Optional is empty and each Match does nothing.
            if (UbvsIniParams.ATFLogEnabled)
            {
                if (!string.IsNullOrEmpty(this.pathToSimulationDumpFile))
                    simLogger = new AtfSimLogger(dataModel.DataProvider, dataModel.simulation.Operations);
                if (!string.IsNullOrEmpty(this.pathToCutResultsDumpFile))
                    cutLogger = new AtfCutLogger(dataModel.simulation.Operations);
            }

        }

        private void Player_DataStreamFinished(object sender, EventArgs e)
        {
            if (mainViewModel.IsMachineSimulation)
            {
                // Make sure move length calculation is finished
                while (player.Simulation.SimulationData.MachineMoveLengthCalculator.IsRunning)
                {
                    Thread.Yield();
                }
            }


            // First mode priority is the *-noini flags, 
            //   then the ini data 
            if (RunPlayIgnoreIni)
            {
                player.Play();
            }
            else if (UbvsIniParams.RunFFinATF)
            {
                // Fast forward through the simulation
                player.FastForward();
            }
            // If there is no fast mode *-fin flags will stop the simulation from starting

            // Next action
            player.PerformAction(
                true,
                () =>
                {
                    // Log the reports and the stocks
                    cutLogger.Match(x =>
                    {
                        if (mainViewModel.SimulationViewModel.ReportViewModel.HasValue)
                        {
                            // We need to update the listview because it is necessary for all machine logging
                            uiContext.Invoke(() =>
                            {
                                mainViewModel.SimulationViewModel.ReportViewModel.Value.UpdateListView();
                            });

                            // Waits for queued report updates, then refreshes again so logged
                            // reports reflect the finished calculation.
                            mainViewModel.SimulationViewModel.ReportViewModel.Value.ReportItemsUpdateQueue.WaitCurrent();

                            // Rerun so that the the data returned matches the fully calculated state.
                            uiContext.Invoke(() =>
                            {
                                mainViewModel.SimulationViewModel.ReportViewModel.Value.UpdateListView();
                            });

                            x.LogReports(mainViewModel.SimulationViewModel.ReportViewModel.Value);
                        }
                        x.LogStocks(mainViewModel.SimulationViewModel.data.simulation);
                    });
                    // Unsubscribe
                    player.DidStep -= Player_DidStep;
                    player.ExceptionHandling.ExceptionCaught -= ExceptionHandling_ExceptionCaught;
                    player.DataStreamFinished -= Player_DataStreamFinished;


                    try
                    {
                        simLogger.Match(x =>
                        {
                            File.WriteAllText(pathToSimulationDumpFile, x.GetLog());
                        });

                        cutLogger.Match(x =>
                        {
                            File.WriteAllText(pathToCutResultsDumpFile, x.GetLog());
                        });
                    }
                    finally
                    {
                        simLogger.Match(x=>x.Dispose());
                        cutLogger.Match(x => x.Dispose());
                    }

                });

            // Queue close action on main queue
            player.PerformAction(
                true,
                () =>
                {
                    // Close should happen at the end of the actionQueue
                    ExceptionHandler.GlobalInstance.HandleExceptionWithContinuation( uiContext.InvokeAsync(() =>
                    {
                        mainViewModel.WindowViewModel.RequestClose();
                        mainViewModel.EventListener?.FireOnDumpFinished();
                        // Set on the UI dispatcher after the close request; callers polling it see
                        // completion only then.
                        IsFinished = true;
                    }, DispatcherPriority.Normal));
                }
            );
        }

        private void ExceptionHandling_ExceptionCaught(object sender, Exception caughtException)
        {
            simLogger.Match(x => x.LogException(caughtException));
        }

        private void Player_DidStep(object sender, SimulationStepEventArgs e)
        {
            if (mainViewModel.IsMachineSimulation)
            {
                // Make sure move length calculation is finished
                while (player.Simulation.SimulationData.MachineMoveLengthCalculator.IsRunning)
                {
                    Thread.Yield();
                }
            }

            // Steps without a position are not logged.
            if (e.NewPosition == null)
            {
                return;
            }

            simLogger.Match(x => x.LogStep(e.NewPosition));
        }
    }
}
