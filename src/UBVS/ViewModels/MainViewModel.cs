using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MeldeRix;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.Model.Rendering;
using UBVS.Model.SimStreamData;
using UBVS.Utils;
using UBVS.ViewModels.Interfaces;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The view model of a session's window: one simulation view model per simulation the stream
    /// allows, the shared parameter, machine and OpenGL view models, the tool windows, and the
    /// commands that open the dialogs and run the background processes.
    /// </summary>
    public class MainViewModel : ViewModelBase, IMainViewModel
    {
        private SimulationViewModel simulationViewModel;
        private RunnableBackgroundProcess backgroundProcess;

        public MainViewModel(SimulationStream stream, IWindowService windowService, IBusyCursorContext busyCursorContext,
            IScreenshotService screenshotService, ILayoutSerializer layoutSerializer, IWindowViewModel windowViewModel,
            IWelrivikUbvsEventListener eventListener)
        {
            SimulationData = stream.MwDataProvider;
            WindowService = windowService;
            BusyCursorContext = busyCursorContext;
            ScreenshotService = screenshotService;
            LayoutSerializer = layoutSerializer;
            WindowViewModel = windowViewModel;
            EventListener = eventListener;

            ParameterViewModel = new ParameterViewModel(this);
            OpenGL = new OpenGLViewModel(this);
            // Before the players subscribe, so a machine simulation that initialises on the tree
            // finds its machine view model.
            SimulationData.MachineTreeSet += SimulationData_MachineTreeSet;
            var types = new[] { stream.StartupModel, SimulationType.Backplot, SimulationType.Verify, SimulationType.MachineSimulation }
                .Where(type => type == stream.StartupModel || IsAllowed(type, stream.AllowedTabs, SimulationData.IOFFlavour)).Distinct();
            AllSimulations = types.Select(type => new SimulationViewModel(this, type, stream)).ToList();
            SimulationViewModel = AllSimulations[0];
            // After the shown simulation, whose type the machine nodes' visibilities read.
            if (SimulationData.MachineTree != null)
                MachineViewModel = Optional.Some(new MachineViewModel(this, OpenGL.Rendering.Broadcaster));

            StockCompare = new StockCompareViewModel(this);
            ToolpathAnalysis = new ToolpathAnalysisViewModel(this, SimulationData.VerifyOperations);
            VideoCapture = new VideoCaptureViewModel(this);
            Debug = new DebugViewModel(this);
            var startupInfo = WelrivikUtil.GetWelrivikStartupInfo(SimulationData);
            KeyBindings = new KeyBindingsViewModel(this, startupInfo.KeyBindings) { MouseBindings = startupInfo.MouseMoveBindings };

            // The rendering draws each simulation once it is initialised, coloured by the machine
            // tree (the machine view model of that moment) and the toolpath analysis.
            foreach (var simulation in AllSimulations)
                ((Rendering)OpenGL.Rendering).Register(simulation.data.simulation, new LiveOptional<MachineViewModel>(() => MachineViewModel), Optional.Some<IToolpathAnalysisChangedNotifier>(ToolpathAnalysis));
            // Once the stream is complete the timelines take the moves there are, and the toolpath
            // analysis reads the toolpath with the rendering's line creators, on the UI thread,
            // where the creator provider is used.
            stream.DataStreamCompleted += (sender, e) => ExceptionHandler.GlobalInstance.HandleExceptionWithContinuation(context.InvokeAsync(() =>
            {
                foreach (var simulation in AllSimulations)
                    simulation.InvalidateOperationSlider();
                ToolpathAnalysis.InitializeTPLineCreator(new[] { (IToolpathLineCreator)((Rendering)OpenGL.Rendering).TPCreatorProvider.GetVerifyTPCreator() });
            }));

            ShowOptionsCommand = new DelegateCommand(_ => WindowService.Show(new OptionsViewModel(this, SimulationData)));
            ShowStockCompareOptionsCommand = ShowOptionsCommand;
            ShowSmartMeasureFontCommand = new DelegateCommand(_ => WindowService.Show(new SmartMeasureFontSettingsViewModel(this, SimulationData)));
            ExportSupportDataCommand = new DelegateCommand(_ => RunToFile(path => new ExportSupportDataBackgroundProcess(this, SimulationData, path)));
            CreatePresentationCommand = new DelegateCommand(_ => RunToFile(path => new CreatePresentationBackgroundProcess(this, SimulationData, path)));
            ShowSimulationCommand = new DelegateCommand(type => SimulationViewModel = AllSimulations.FirstOrDefault(x => x.data.simulation.SimType == (SimulationType)type) ?? SimulationViewModel);
        }

        /// <summary>
        /// A machine tree that arrives after the window started gets its machine view model.
        /// </summary>
        private void SimulationData_MachineTreeSet(object sender, System.EventArgs e)
        {
            MachineViewModel = Optional.Some(new MachineViewModel(this, OpenGL.Rendering.Broadcaster));
            OnPropertyChanged(nameof(MachineViewModel));
            OnPropertyChanged(nameof(Machine));
        }

        /// <summary>Backplot and verification when the tabs allow them; machine simulation when CNC simulation is allowed.</summary>
        private static bool IsAllowed(SimulationType type, SimulationTypes allowedTabs, bool iofFlavour)
        {
            switch (type)
            {
                case SimulationType.Backplot: return allowedTabs.HasFlag(SimulationTypes.Backplot);
                case SimulationType.MachineSimulation: return !iofFlavour && allowedTabs.HasFlag(SimulationTypes.Mcsim);
                default: return false;
            }
        }

        /// <summary>
        /// Asks for the file, then runs the process off the UI thread; the bottom bar shows it
        /// until it returns.
        /// </summary>
        private void RunToFile(System.Func<string, RunnableBackgroundProcess> create)
        {
            var path = WindowService.ShowSaveDialog();
            if (path == null)
                return;
            var process = create(path);
            BackgroundProcess = process;
            Task.Run(() =>
            {
                try
                {
                    process.Run();
                }
                finally
                {
                    BackgroundProcess = null;
                }
            });
        }

        public DataProvider SimulationData { get; }
        public IWindowService WindowService { get; }
        public IBusyCursorContext BusyCursorContext { get; }
        public IScreenshotService ScreenshotService { get; }
        public ILayoutSerializer LayoutSerializer { get; }
        public IWindowViewModel WindowViewModel { get; }
        public IWelrivikUbvsEventListener EventListener { get; }

        public IReadOnlyList<SimulationViewModel> AllSimulations { get; }

        /// <summary>The simulation shown; the OpenGL view follows it.</summary>
        public SimulationViewModel SimulationViewModel
        {
            get { return simulationViewModel; }
            set
            {
                simulationViewModel = value;
                OpenGL.SetDataModel(value.data);
                OnPropertyChanged(nameof(SimulationViewModel));
            }
        }

        public Optional<MachineViewModel> MachineViewModel { get; private set; }

        /// <summary>
        /// The machine view model for the view's bindings; null while there is no machine tree.
        /// </summary>
        public MachineViewModel Machine => MachineViewModel.GetValueOrDefault();

        public ParameterViewModel ParameterViewModel { get; }
        public OpenGLViewModel OpenGL { get; }
        public StockCompareViewModel StockCompare { get; }
        public ToolpathAnalysisViewModel ToolpathAnalysis { get; }
        public VideoCaptureViewModel VideoCapture { get; }
        public DebugViewModel Debug { get; }
        public KeyBindingsViewModel KeyBindings { get; }

        /// <summary>The long job the bottom bar shows.</summary>
        public RunnableBackgroundProcess BackgroundProcess
        {
            get { return backgroundProcess; }
            private set
            {
                backgroundProcess = value;
                OnPropertyChanged(nameof(BackgroundProcess));
            }
        }

        public ICommand ShowOptionsCommand { get; }
        public ICommand ShowStockCompareOptionsCommand { get; }
        public ICommand ShowSmartMeasureFontCommand { get; }
        public ICommand ExportSupportDataCommand { get; }
        public ICommand CreatePresentationCommand { get; }

        /// <summary>Shows the simulation of the given type, if the session has one.</summary>
        public ICommand ShowSimulationCommand { get; }

        public bool IsMachineSimulation => SimulationViewModel.data.IsMachineSimulation;
        public bool IsVerification => SimulationViewModel.data.IsVerify;
        public bool IsBackplot => SimulationViewModel.data.IsBackplot;
        public bool IsJogMachine => SimulationViewModel.data.IsJogMachine;
        public bool IOFFlavour => SimulationData.IOFFlavour;
        public bool ExternalPost => SimulationData.ExternalPost;

        /// <summary>The simulations that have run and start again when these settings change, or none.</summary>
        public Optional<string> GetSimulationsThatRequireReset(SettingsCategoryFlags modifiedCategories)
        {
            var names = AllSimulations.Where(x => modifiedCategories != SettingsCategoryFlags.None && x.data.simulation.CurrentPosition != null)
                .Select(x => x.data.simulation.GetCategory()).ToList();
            return names.Any() ? Optional.Some(string.Join(", ", names)) : Optional.None<string>();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SimulationData.MachineTreeSet -= SimulationData_MachineTreeSet;
                foreach (var simulation in AllSimulations)
                    simulation.Dispose();
                OpenGL.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
