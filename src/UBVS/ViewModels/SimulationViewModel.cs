using System;
using System.Collections.Generic;
using System.Linq;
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
        private double operationSliderValue;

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
            // Only a machine or IOF simulation takes axis values.
            if (simulation is CNCSimSimulation)
            {
                AxisGroup = new AxisGroupViewModel(dataProvider, simulationStreamEvents, data.IsJogMachine);
                player.RegisterAxesStateProvider(AxisGroup);
            }

            // Settings changes that ask for it start the simulation again or rebuild it.
            dataProvider.Settings.SimulationResetRequired += Settings_SimulationResetRequired;
            dataProvider.Settings.SimulationReinstantiationRequired += Settings_SimulationReinstantiationRequired;

            // The timeline follows the player's steps and jumps, and shows the bookmarks it has
            // made so far.
            player.DidStep += (sender, e) => OperationSliderValue = e.NewPosition?.Index ?? 0;
            player.FinishedJob += (sender, e) =>
            {
                OperationSliderValue = simulation.CurrentPosition?.Index ?? 0;
                OnPropertyChanged(nameof(Bookmarks));
            };

            PlayPauseCommand = new DelegateCommand(_ => { if (player.IsPlaying) player.RequestStop(); else player.Play(); });
            NextStepCommand = new DelegateCommand(_ => player.NextMove());
            PreviousStepCommand = new DelegateCommand(_ => JumpBackTo(position => position.Index - 1));
            NextOperationCommand = new DelegateCommand(_ => player.NextOperation());
            PreviousOperationCommand = new DelegateCommand(_ => JumpBackTo(position => data.simulation.Operations.GetGlobalMoveIndex(
                position.MoveIndex > 0 || position.OperationIndex == 0 ? position.OperationIndex : position.OperationIndex - 1, 0)));
            FastForwardCommand = new DelegateCommand(_ => player.FastForward());
            ResetCommand = new DelegateCommand(_ => player.Reset());
            IncreaseSpeedCommand = new DelegateCommand(_ => Speed += 0.1f);
            DecreaseSpeedCommand = new DelegateCommand(_ => Speed -= 0.1f);
            JumpToBookmarkCommand = new DelegateCommand(position => player.JumpTo((SimulationPosition)position, false));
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

        /// <summary>
        /// The axes a user moves by hand; the player reads their values. None for a backplot or a
        /// verification.
        /// </summary>
        public AxisGroupViewModel AxisGroup { get; }

        public ICommand PlayPauseCommand { get; }

        public ICommand NextStepCommand { get; }

        public ICommand PreviousStepCommand { get; }

        public ICommand NextOperationCommand { get; }

        /// <summary>
        /// To the start of the operation, or of the one before when already at its start.
        /// </summary>
        public ICommand PreviousOperationCommand { get; }

        public ICommand FastForwardCommand { get; }

        public ICommand ResetCommand { get; }

        public ICommand IncreaseSpeedCommand { get; }

        public ICommand DecreaseSpeedCommand { get; }

        /// <summary>
        /// Jumps to a bookmark's position; the player applies the bookmark it lands on.
        /// </summary>
        public ICommand JumpToBookmarkCommand { get; }

        public ICommand RefreshCommand { get; }

        /// <summary>The playback speed, 0 to 1, which the regulator paces by.</summary>
        public float Speed
        {
            get { return data.player.Regulator.Speed; }
            set
            {
                data.player.Regulator.Speed = Math.Max(0, Math.Min(1, value));
                OnPropertyChanged(nameof(Speed));
            }
        }

        /// <summary>The positions the simulation has bookmarks at.</summary>
        public List<SimulationPosition> Bookmarks =>
            (data.simulation as IBookmarkSupportingSimulation)?.BookmarkRegister.Bookmarks.Keys.ToList();

        /// <summary>
        /// A jump back, without motion, to the move index taken from the current position; none
        /// before the first move.
        /// </summary>
        private void JumpBackTo(Func<SimulationPosition, int> index)
        {
            var position = data.simulation.CurrentPosition;
            if (position != null)
                position.GoTo(index(position)).Match(target => data.player.JumpTo(target, false));
        }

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

        /// <summary>
        /// The global move index the operation slider shows; it follows the player's steps.
        /// </summary>
        public double OperationSliderValue
        {
            get { return operationSliderValue; }
            set
            {
                operationSliderValue = value;
                OnPropertyChanged(nameof(OperationSliderValue));
            }
        }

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
                AxisGroup?.Dispose();
                data.Dispose();
            }
            disposed = true;
            base.Dispose(disposing);
        }
    }
}
