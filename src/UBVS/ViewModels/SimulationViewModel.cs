using System;
using System.Windows.Input;
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.WpfUtils;
using VELDEREL.Model;

namespace UBVS.ViewModels
{
    /// <summary>
    /// One simulation of the session (backplot, verification, machine or IOF): builds the engine's
    /// simulation, its parameter adapter, the regulator the settings choose and the player, and
    /// the view models that follow the player.
    /// </summary>
    public class SimulationViewModel : ChildViewModelBase
    {
        private bool disposed;
        private bool playingBeforeDrag;
        private bool isSavingStockSTL;

        public SimulationViewModel(IMainViewModel mainViewModel, SimulationType simType, ISimulationStreamEvents simulationStreamEvents)
            : base(mainViewModel)
        {
            var dataProvider = mainViewModel.SimulationData;
            var paramAdapter = new WelrivikSimStreamParameterAdapter(dataProvider, simType == SimulationType.Backplot, simType == SimulationType.Verify);
            Simulation simulation;
            IRegulator regulator;
            if (dataProvider.IOFFlavour || simType == SimulationType.MachineSimulation)
            {
                var operations = dataProvider.IOFFlavour ? dataProvider.IOFData.Operations : dataProvider.MachineOperations;
                simulation = dataProvider.IOFFlavour ? new IOFSimulation(dataProvider, paramAdapter, simType) : (Simulation)new MachineSimulation(dataProvider, paramAdapter);
                regulator = CreateRegulator(paramAdapter, operations, new MachineMoveInterpolation(operations, () => dataProvider.MachineTree),
                    lengths => new TimeBasedRegulator(paramAdapter, new MachineMoveInterpolation(operations, () => dataProvider.MachineTree), lengths, () => dataProvider.MachineTree, dataProvider.IOFFlavour, operations));
            }
            else
            {
                var operations = dataProvider.VerifyOperations;
                simulation = new VerificationSimulation(dataProvider, paramAdapter, simType);
                regulator = CreateRegulator(paramAdapter, operations, new VerifyMoveInterpolation(operations),
                    lengths => new TimeBasedRegulator(paramAdapter, new VerifyMoveInterpolation(operations), lengths, false, operations));
            }

            var player = new SimulationPlayer(simulation, regulator, simulationStreamEvents,
                new ExpensiveComputationHandler(mainViewModel.BusyCursorContext, () => true), ExceptionHandler.GlobalInstance);
            data = new UbvsDataModel(player, simulation, paramAdapter);

            ReportViewModel = Optional.Some(new ReportViewModel(mainViewModel, data));
            MoveInfo = Optional.Some(new MoveInfoViewModel(data));
            MoveListViewModel = Optional.Some(new MoveListViewModel(data));
            SimulationDebug = new SimulationDebugViewModel(mainViewModel, data);

            // Settings changes that ask for it start the simulation again or rebuild it.
            dataProvider.Settings.SimulationResetRequired += Settings_SimulationResetRequired;
            dataProvider.Settings.SimulationReinstantiationRequired += Settings_SimulationReinstantiationRequired;

            RefreshCommand = new DelegateCommand(_ => data.player.Invalidate(true));
            DisableStockCompareCommand = new DelegateCommand(_ => mainViewModel.ParameterViewModel.StockCompareComboBoxSelectedItem = null);
        }

        private void Settings_SimulationResetRequired(object sender, SettingsCategoryEventArgs e) => data.player.Reset();

        private void Settings_SimulationReinstantiationRequired(object sender, SettingsCategoryEventArgs e) => data.player.Reinstantiate();

        /// <summary>Monitoring steps move by move; the other modes follow machine time or length.</summary>
        private static IRegulator CreateRegulator(ISimStreamParameterAdapter paramAdapter, IOperationList<IOperation<IMove>, IMove> operations,
            IMoveInterpolation interpolation, Func<IMoveLengthCalculator<IOperation<IMove>, IMove>, IRegulator> timeBased)
        {
            return paramAdapter.GetRegulatorMode() == RegulatorModeType.Monitoring
                ? new MoveBasedRegulator(paramAdapter, operations, interpolation)
                : timeBased(new MoveLengthCalculator(operations));
        }

        public UbvsDataModel data { get; }

        public Optional<ReportViewModel> ReportViewModel { get; }

        public Optional<MoveInfoViewModel> MoveInfo { get; }

        public Optional<MoveListViewModel> MoveListViewModel { get; }

        public SimulationDebugViewModel SimulationDebug { get; }

        public ICommand RefreshCommand { get; }

        public ICommand DisableStockCompareCommand { get; }

        public bool IsSavingStockSTL
        {
            get { return isSavingStockSTL; }
            set
            {
                isSavingStockSTL = value;
                OnPropertyChanged(nameof(IsSavingStockSTL));
            }
        }

        /// <summary>The operation slider shows the moves there are now.</summary>
        public void InvalidateOperationSlider()
        {
            OnPropertyChanged(nameof(data));
        }

        /// <summary>The global move index the operation slider shows.</summary>
        public double OperationSliderValue { get; set; }

        public void OperationSlider_DragStarted()
        {
            playingBeforeDrag = data.player.IsPlaying;
            data.player.RequestStop();
        }

        public void OperationSlider_DragDelta()
        {
            SliderPosition().Match(position => data.player.PreviewPosition(position));
        }

        public void OperationSlider_DragCompleted()
        {
            data.player.JumpToPreviewPosition();
            if (playingBeforeDrag)
                data.player.Play();
        }

        private Optional<SimulationPosition> SliderPosition()
        {
            var moves = data.simulation.Operations.NumMoves;
            return moves > 0 ? Optional.Some(SimulationPosition.FromIndex(data.simulation.Operations, Math.Max(0, Math.Min(moves - 1, (int)OperationSliderValue)))) : Optional.None<SimulationPosition>();
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed && disposing)
            {
                MainViewModel.SimulationData.Settings.SimulationResetRequired -= Settings_SimulationResetRequired;
                MainViewModel.SimulationData.Settings.SimulationReinstantiationRequired -= Settings_SimulationReinstantiationRequired;
                ReportViewModel.Match(x => x.Dispose());
                data.Dispose();
            }
            disposed = true;
            base.Dispose(disposing);
        }
    }
}
