/*
 * Debugging commands for the simulation engine, each a lazily created DelegateCommand whose
 * can-execute method decides when it is enabled. Two commands write text about the current
 * position or the engine into random temp .txt files, register them and open them; others raise a
 * test exception through the player, force verifier redraws, list gouges and excesses in a debug
 * window, save stock per verifier and export a job setup. The gouge, stock and redraw paths loop
 * over every instance of the verifier reached by casting Simulation to VerificationSimulation, and
 * the ShowGougeExcessPoints setter does the same.
 */
using MeldeRix;
using MeldeRix.Streaming.Verification;
using MeldeRix.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Input;
using UBVS.Model;
using UBVS.Views.Dialogs;
using UBVS.WpfUtils;
using Simulations = MeldeRix.Simulations;

namespace UBVS.ViewModels
{
    /// <summary>
    /// This is a subclass of <see cref="ChildViewModelBase"/>, which is used to provide the simulation engine debugging info in the GUI.
    ///  This information is normally not available to end-users.
    /// </summary>
    /// <seealso cref="ChildViewModelBase"/>
    /// <seealso cref="IMainViewModel"/>
    public class SimulationDebugViewModel : ChildViewModelBase
    {
        /// <summary>
        /// Each temp file produced by the step-context and machine dumps is registered here after
        /// it has been written.
        /// </summary>
        private TempFileRegister tmpFileRegister = new TempFileRegister();

        /// <summary>
        /// Only the data model is stored; Simulation, Player and SimulationData read through it on
        /// each access, so they follow whatever the model holds at that moment.
        /// </summary>
        public SimulationDebugViewModel(IMainViewModel mainViewModel,
                                    UbvsDataModel simulationDataModel
                                   )
            : base(mainViewModel)
        {
            DataModel = simulationDataModel;
        }

        /// <summary>
        /// Gets or sets the <see cref="UbvsDataModel"/> instance for dependence injection.
        /// </summary>
        UbvsDataModel DataModel { get; set; }

        /// <summary>
        /// Gets the <see cref="MeldeRix.Simulations.Simulation"/> instance for dependence injection.
        /// </summary>
        Simulations.Simulation Simulation => DataModel.simulation;

        /// <summary>
        /// Gets the <see cref="SimulationPlayer"/> instance for dependence injection.
        /// </summary>
        SimulationPlayer Player => DataModel.player;

        /// <summary>
        /// Gets the <see cref="DataProvider"/> instance for dependence injection.
        /// </summary>
        DataProvider SimulationData => DataModel.DataProvider;

        private DelegateCommand _ShowStepContextCommand = null;       //ShowStepContextCommand 
        public ICommand ShowStepContextCommand => _ShowStepContextCommand ?? (_ShowStepContextCommand = new DelegateCommand(ApplyShowStepContext));

        /// <summary>
        /// The using block disposes the writer before the file is registered and opened, so the
        /// position text is written out before Process.Start receives the path.
        /// </summary>
        private void ApplyShowStepContext(object parameter)
        {
            ExecuteAction(() =>
            {
                string fileName = TempFileRegister.GetRandomTempFileName(".txt");
                using (var sw = new StreamWriter(fileName))
                {
                    sw.WriteLine(Simulation.CurrentPosition.ToString());
                }
                tmpFileRegister.RegisterFile(fileName);
                Process.Start(fileName);
            }
            );
        }

        private DelegateCommand _ShowCurrentMachineCommand = null;    //ShowCurrentMachineCommand 
        public ICommand ShowCurrentMachineCommand => _ShowCurrentMachineCommand ?? (_ShowCurrentMachineCommand = new DelegateCommand(ApplyShowCurrentMachine, ApplyCanShowCurrentMachine));
        /// <summary>
        /// Enabled when any one of the three flags holds: machine simulation, external post or IOF
        /// flavour.
        /// </summary>
        private bool ApplyCanShowCurrentMachine(object parameter)
        {
            return DataModel.IsMachineSimulation || DataModel.ExternalPost || DataModel.IOFFlavour;
        }
        private void ApplyShowCurrentMachine(object parameter)
        {
            ExecuteAction(() =>
            {
                string fileName = TempFileRegister.GetRandomTempFileName(".txt");
                using (var sw = new StreamWriter(fileName))
                {
                    // When Simulation is not a CNCSimSimulation, nothing is dumped, yet the empty
                    // file is still registered and opened.
                    var machine = Simulation as Simulations.CNCSimSimulation;
                    if (machine != null)
                    {
                        machine.DumpEngine(sw);
                    }
                }
                tmpFileRegister.RegisterFile(fileName);
                Process.Start(fileName);
            });
        }

        private DelegateCommand _SimThreadExceptionCommand = null;    //SimThreadExceptionCommand 
        public ICommand SimThreadExceptionCommand => _SimThreadExceptionCommand ?? (_SimThreadExceptionCommand = new DelegateCommand(ApplySimThreadException, ApplyCanSimThreadException));
        private bool ApplyCanSimThreadException(object parameter)
        {
            return true;
        }
        /// <summary>
        /// The delegate passed to Player.PerformAction throws on purpose, exercising the handling
        /// the player applies to failing actions; the first argument is passed as true.
        /// </summary>
        private void ApplySimThreadException(object parameter)
        {
            ExecuteAction(() =>
            {
                Player.PerformAction(true, () =>
                {
                    throw new Exception("Test exception in simulation thread");
                });
            }
            );
        }

        private DelegateCommand _ForceRedrawCommand = null;    //ForceRedrawCommand 
        public ICommand ForceRedrawCommand => _ForceRedrawCommand ?? (_ForceRedrawCommand = new DelegateCommand(ApplyForceRedraw, ApplyCanForceRedraw));
        /// <summary>
        /// The same condition enables ShowGougeList, ShowGougeExcessPoints and SerializeStock; all
        /// of them work through the VerificationSimulation cast.
        /// </summary>
        private bool ApplyCanForceRedraw(object parameter)
        {
            return DataModel.IsVerify && !DataModel.ExternalPost && !DataModel.IOFFlavour;
        }
        private void ApplyForceRedraw(object parameter)
        {
            ExecuteAction(() =>
            {
                // Every verifier instance redraws first; the player is then invalidated once,
                // after the loop.
                foreach (WelrivikVerification verifier in (Simulation as Simulations.VerificationSimulation).Verifier.AllInstances)
                {
                    verifier.ForceRedraw();
                }
                Player.Invalidate(true);
            }
            );
        }

        private DelegateCommand _ShowGougeExcessPointsCommand = null;    //ShowGougeExcessPointsCommand 
        /// <summary>
        /// Shares ApplyCanShowGougeList as its can-execute check; executing only flips the
        /// property, and the setter does the work.
        /// </summary>
        public ICommand ShowGougeExcessPointsCommand => _ShowGougeExcessPointsCommand ?? (_ShowGougeExcessPointsCommand = new DelegateCommand(ApplyShowGougeExcessPoints, ApplyCanShowGougeList));
        private void ApplyShowGougeExcessPoints(object parameter)
        {
            ShowGougeExcessPoints = !ShowGougeExcessPoints;
        }

        private DelegateCommand _ShowGougeListCommand = null;    //ShowGougeListCommand 
        public ICommand ShowGougeListCommand => _ShowGougeListCommand ?? (_ShowGougeListCommand = new DelegateCommand(ApplyShowGougeList, ApplyCanShowGougeList));
        private bool ApplyCanShowGougeList(object parameter)
        {
            return DataModel.IsVerify && !DataModel.ExternalPost && !DataModel.IOFFlavour;
        }
        private void ApplyShowGougeList(object parameter)
        {
            ExecuteAction(() =>
            {
                // For each verifier, one line is written per gouge, then one per excess, and
                // numbering restarts at 0 for each list; two verifiers with two gouges each give
                // Gouge #0, #1, #0, #1. A null Position leaves "Pos: " empty, and excess lines
                // also read GougeSize.
                var messageBuilder = new StringBuilder();

                foreach (WelrivikVerification verifier in (Simulation as Simulations.VerificationSimulation).Verifier.AllInstances)
                {
                    var gougeReports = verifier.GetGougeList();
                    for (int i = 0; i != gougeReports.Count; i++)
                    {
                        messageBuilder.AppendLine("Gouge: #" + i.ToString()
                                            + "; Size: " + gougeReports[i].GougeSize.ToString()
                                            + "; Pos: " + gougeReports[i].Position?.ToString()
                                            + "; Block: #" + gougeReports[i].BlockNumber.ToString() + " - " + gougeReports[i].BlockDescription
                                            + "; Tool: " + gougeReports[i].ToolNumber.ToString()
                                            );
                    }

                    var excessReports = verifier.GetExcessList();
                    for (int i = 0; i != excessReports.Count; i++)
                    {
                        messageBuilder.AppendLine("Excess: #" + i.ToString()
                                            + "; Size: " + excessReports[i].GougeSize.ToString()
                                            + "; Pos: " + excessReports[i].Position?.ToString()
                                            + "; Block: #" + excessReports[i].BlockNumber.ToString() + " - " + excessReports[i].BlockDescription
                                            + "; Tool: " + excessReports[i].ToolNumber.ToString()
                                            );
                    }
                }
                // The lines from all verifiers go into one window titled "GougeReport"; it shows
                // empty text when no verifier reports anything.
                MainViewModel.WindowService.Show(new DebugInfoWindowViewModel(MainViewModel, "GougeReport", messageBuilder.ToString()));
            });
        }

        private DelegateCommand _SerializeStockCommand = null;    //SerializeStockCommand 
        public ICommand SerializeStockCommand => _SerializeStockCommand ?? (_SerializeStockCommand = new DelegateCommand(ApplySerializeStock, ApplyCanSerializeStock));
        private bool ApplyCanSerializeStock(object parameter)
        {
            return DataModel.IsVerify && !DataModel.ExternalPost && !DataModel.IOFFlavour;
        }
        /// <summary>
        /// A separate save dialog opens for each verifier. Cancelling, which yields null, skips
        /// only that verifier, and FileMode.Create overwrites an existing file. Unlike the other
        /// handlers, this one is not wrapped in ExecuteAction.
        /// </summary>
        private void ApplySerializeStock(object parameter)
        {
            foreach (WelrivikVerification verifier in (Simulation as Simulations.VerificationSimulation).Verifier.AllInstances)
            {
                var fileName = MainViewModel.WindowService.ShowSaveDialog(filter: "Serialized Stock files(.ssf)|*.ssf|All Files (*.*)|*.*"
                , title: null
                , filename: null
                , initialDirectory: null
                , defaultExt: null
                , addExtension: false
                );
                if(fileName != null)
                {
                    using (var file = new FileStream(fileName, FileMode.Create))
                    {
                        verifier.SaveStock(file);
                    }
                }
            }
        }

        private ICommand _ExportJobSetupCommand = null;
        /// <summary>
        /// Starts false, so gouge and excess labels are off until the command toggles them.
        /// </summary>
        private bool _ShowGougeExcessPoints = false;       // ShowGougeExcess field

        public bool ShowGougeExcessPoints
        {
            get { return _ShowGougeExcessPoints; }
            // The new value is not compared with the old, so assigning the same value repeats the
            // work: busy cursor, change notification, MakeGougeExcessLabels on every verifier,
            // then a redraw request through the settings.
            set {
                MainViewModel.BusyCursorContext.EnterAutoLeave();
                _ShowGougeExcessPoints = value;
                this.OnPropertyChanged("ShowGougeExcessPoints");
                foreach (WelrivikVerification verifier in (Simulation as Simulations.VerificationSimulation).Verifier.AllInstances)
                {
                    verifier.MakeGougeExcessLabels(value);
                }
                this.MainViewModel.SimulationData.Settings.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Reads UbvsIniParams.JobSetupEnabled on each access instead of keeping a copy.
        /// </summary>
        public bool EnableJobSetup => UbvsIniParams.JobSetupEnabled;

        public ICommand ExportJobSetupCommand => _ExportJobSetupCommand ?? (_ExportJobSetupCommand = new DelegateCommand(ApplyExportJobSetup));
        /// <summary>
        /// The dialog defaults to .mwjs and adds the extension; on cancel nothing is exported.
        /// Otherwise the export is delegated to the simulation cast to MachineSimulation.
        /// </summary>
        private void ApplyExportJobSetup(object parameter)
        {
            ExecuteAction(() =>
            {
                var fileName = MainViewModel.WindowService.ShowSaveDialog(filter: "(*.mwjs)|*.mwjs"
                    , title: "Save Job Setup"
                    , filename: null
                    , initialDirectory: null
                    , defaultExt: ".mwjs"
                    , addExtension: true);
                if(fileName != null)
                {
                    (DataModel.simulation as Simulations.MachineSimulation).ExportJobSetup(fileName);
                }
            }
            );
        }
    }
}
