/*
 * Exposes a debug menu of WPF commands on a child view model. The commands reload or reset ini
 * parameters, show and reset profiler data for the installed profiler, the CNC simulator and the
 * verifier, and dump settings, logs, bindings, camera and machine data. Others save meshes and
 * screenshots, add or clear custom scene meshes, trigger test exceptions, force a garbage
 * collection and request reinstantiation of the simulation. Each command is a DelegateCommand
 * created on the first read of its property and cached, and some have a CanExecute check tied to
 * the current simulation type or machine tree. Most report commands get a random temp .txt name,
 * write the text inside a using block, register the path with the shared tmpFileRegister and pass
 * it to Process.Start.
 */
using System;
using System.Linq;
using MW = MeldeRix;
using System.IO;
using MWManagedUtil;
using UBVS.Model;
using System.Windows.Input;
using UBVS.WpfUtils;
using System.Windows;
using System.Runtime;
using System.ComponentModel;
using MeldeRix;
using MeldeRix.Util.Extensions;
using MWManagedUtil.Simulation;
using System.Diagnostics;
using Image = System.Drawing.Image;

namespace UBVS.ViewModels
{
    /// <summary>
    /// Reads all application state through MainViewModel from the base class; its own state is only
    /// the dispose flag, the temp file register and the cached command instances.
    /// </summary>
    public class DebugViewModel : ChildViewModelBase
    {
        /// <summary>
        /// Set by the first Dispose call so this class's own cleanup runs at most once however
        /// often Dispose is called.
        /// </summary>
        private bool _disposed = false;

        public DebugViewModel(IMainViewModel mainViewModel) : base(mainViewModel)
        {
        }

        ///<inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Only the first call does this class's cleanup, but base.Dispose below runs on every
            // call, so repeat calls still reach the base class.
            if (!_disposed)
            {
                // The register is released only on the explicit disposing path; a call with
                // disposing false skips it and only marks this instance disposed.
                if (disposing)
                {
                    tmpFileRegister.Dispose();
                }
                _disposed = true;
            }
            base.Dispose(disposing);
        }

        #region ReloadUbvsIni
        /// <summary>
        /// Stays null until the property below is first read.
        /// </summary>
        private DelegateCommand _ReloadUbvsIniCommand = null;

        /// <summary>
        /// The first read creates the command and caches it in the field above, so every later read
        /// and every binding gets the same instance; each command property below follows this
        /// pattern.
        /// </summary>
        public ICommand ReloadUbvsIniCommand
        {
            get
            {
                if (_ReloadUbvsIniCommand == null)
                {
                    _ReloadUbvsIniCommand = new DelegateCommand(ApplyReloadUbvsIni);
                }
                return _ReloadUbvsIniCommand;
            }
        }

        /// <summary>
        /// Calls UbvsIniParams.Reload directly rather than through ExecuteAction, and the parameter
        /// is ignored like in every handler here.
        /// </summary>
        private void ApplyReloadUbvsIni(object parameter)
        {
            UbvsIniParams.Reload();
        }
        #endregion

        #region DefaultUbvsIni
        private DelegateCommand _DefaultUbvsIniCommand = null;

        public ICommand DefaultUbvsIniCommand
        {
            get
            {
                if (_DefaultUbvsIniCommand == null)
                {
                    _DefaultUbvsIniCommand = new DelegateCommand(ApplyDefaultUbvsIni);
                }
                return _DefaultUbvsIniCommand;
            }
        }

        /// <summary>
        /// Puts UbvsIniParams back to its defaults through ToDefault; like the reload handler it
        /// runs without ExecuteAction.
        /// </summary>
        private void ApplyDefaultUbvsIni(object parameter)
        {
            UbvsIniParams.ToDefault();
        }
        #endregion

        #region ShowIniParameter
        private DelegateCommand _ShowIniParameterCommand = null;

        public ICommand ShowIniParameterCommand
        {
            get
            {
                if (_ShowIniParameterCommand == null)
                {
                    _ShowIniParameterCommand = new DelegateCommand(ApplyShowIniParameter);
                }
                return _ShowIniParameterCommand;
            }
        }

        /// <summary>
        /// Every temp report written by the Show commands is registered here, so all of those files
        /// are tied to this one instance, which lives as long as the view model and is disposed in
        /// Dispose.
        /// </summary>
        private readonly MW.Util.TempFileRegister tmpFileRegister = new MW.Util.TempFileRegister();

        /// <summary>
        /// Writes the text of UbvsIniParams.ToString() to a new temp file. The using block closes
        /// the StreamWriter before the path is registered and passed to Process.Start, so the text
        /// is fully flushed to disk when the file is opened.
        /// </summary>
        private void ApplyShowIniParameter(object parameter)
        {
            string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
            using (var sw = new StreamWriter(filename))
            {
                sw.WriteLine(UbvsIniParams.ToString());
            }
            tmpFileRegister.RegisterFile(filename);
            Process.Start(filename);
        }
        #endregion

        #region UBVSPerformanceProfilerResetData
        private DelegateCommand _UBVSPerformanceProfilerResetDataCommand = null;

        public ICommand UBVSPerformanceProfilerResetDataCommand
        {
            get
            {
                if (_UBVSPerformanceProfilerResetDataCommand == null)
                {
                    _UBVSPerformanceProfilerResetDataCommand = new DelegateCommand(ApplyUBVSPerformanceProfilerResetData);
                }
                return _UBVSPerformanceProfilerResetDataCommand;
            }
        }

        /// <summary>
        /// Resets the profiler returned by InstalledProfiler.GetInstance(), the same call the show
        /// command below uses to get its report.
        /// </summary>
        private void ApplyUBVSPerformanceProfilerResetData(object parameter)
        {
            ExecuteAction(() =>
            {
                MW.Util.Profiling.InstalledProfiler.GetInstance().Reset();
            });
        }
        #endregion

        #region UBVSPerformanceProfilerShowData
        private DelegateCommand _UBVSPerformanceProfilerShowDataCommand = null;

        public ICommand UBVSPerformanceProfilerShowDataCommand
        {
            get
            {
                if (_UBVSPerformanceProfilerShowDataCommand == null)
                {
                    _UBVSPerformanceProfilerShowDataCommand = new DelegateCommand(ApplyUBVSPerformanceProfilerShowData);
                }
                return _UBVSPerformanceProfilerShowDataCommand;
            }
        }

        /// <summary>
        /// Reads GetReport() from InstalledProfiler.GetInstance() and writes it as one WriteLine to
        /// a temp file, following the same write, register and start order as the other reports.
        /// </summary>
        private void ApplyUBVSPerformanceProfilerShowData(object parameter)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (var sw = new StreamWriter(filename))
                {
                    sw.WriteLine(MW.Util.Profiling.InstalledProfiler.GetInstance().GetReport());
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region CNCSimPerformanceProfilerResetData
        private DelegateCommand _CNCSimPerformanceProfilerResetDataCommand = null;

        public ICommand CNCSimPerformanceProfilerResetDataCommand
        {
            get
            {
                if (_CNCSimPerformanceProfilerResetDataCommand == null)
                {
                    _CNCSimPerformanceProfilerResetDataCommand = new DelegateCommand(ApplyCNCSimPerformanceProfilerResetData, CanApplyCNCSimPerformanceProfilerResetData);
                }
                return _CNCSimPerformanceProfilerResetDataCommand;
            }
        }

        /// <summary>
        /// Enabled only while the current simulation is a CNCSimSimulation; any other simulation
        /// object, or null, disables the command.
        /// </summary>
        private bool CanApplyCNCSimPerformanceProfilerResetData(object parameter)
        {
            return MainViewModel.SimulationViewModel.data.simulation is MW.Simulations.CNCSimSimulation;
        }

        private void ApplyCNCSimPerformanceProfilerResetData(object parameter)
        {
            ExecuteAction(() =>
            {
                // The type is checked again at run time because the simulation can change between
                // the CanExecute check and execution; a mismatch throws InvalidOperationException
                // inside ExecuteAction instead of touching the simulator.
                MW.Simulations.CNCSimSimulation cncSimSimulation = MainViewModel.SimulationViewModel.data.simulation as MW.Simulations.CNCSimSimulation;
                if (cncSimSimulation != null)
                {
                    cncSimSimulation.Simulator.ResetPerformanceInfo();
                }
                else
                {
                    throw new InvalidOperationException();
                }
            });
        }
        #endregion

        #region CNCSimPerformanceProfilerShowData
        private DelegateCommand _CNCSimPerformanceProfilerShowDataCommand = null;

        public ICommand CNCSimPerformanceProfilerShowDataCommand
        {
            get
            {
                if (_CNCSimPerformanceProfilerShowDataCommand == null)
                {
                    _CNCSimPerformanceProfilerShowDataCommand = new DelegateCommand(ApplyCNCSimPerformanceProfilerShowData, CanApplyCNCSimPerformanceProfilerShowData);
                }
                return _CNCSimPerformanceProfilerShowDataCommand;
            }
        }

        private bool CanApplyCNCSimPerformanceProfilerShowData(object parameter)
        {
            return MainViewModel.SimulationViewModel.data.simulation is MW.Simulations.CNCSimSimulation;
        }

        /// <summary>
        /// Gets the CNC simulator's performance text first and only then creates the temp file, so
        /// a wrong simulation type throws before any file is written or registered.
        /// </summary>
        private void ApplyCNCSimPerformanceProfilerShowData(object parameter)
        {
            ExecuteAction(() =>
            {
                string report;
                MW.Simulations.CNCSimSimulation cncSimSimulation = MainViewModel.SimulationViewModel.data.simulation as MW.Simulations.CNCSimSimulation;
                if (cncSimSimulation != null)
                {
                    // report is definitely assigned only on this branch; the else branch throws,
                    // which is what lets the compiler accept the later use of report.
                    report = cncSimSimulation.Simulator.GetPerformanceInfo();
                }
                else
                {
                    throw new InvalidOperationException();
                }
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (StreamWriter sw = new StreamWriter(filename))
                {
                    sw.WriteLine(report);
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region VerifierPerformanceProfilerShowData
        private DelegateCommand _VerifierPerformanceProfilerShowDataCommand = null;

        public ICommand VerifierPerformanceProfilerShowDataCommand
        {
            get
            {
                if (_VerifierPerformanceProfilerShowDataCommand == null)
                {
                    _VerifierPerformanceProfilerShowDataCommand = new DelegateCommand(ApplyVerifierPerformanceProfilerShowData, CanApplyVerifierPerformanceProfilerShowData);
                }
                return _VerifierPerformanceProfilerShowDataCommand;
            }
        }

        /// <summary>
        /// Enabled only while the current simulation is a VerificationSimulation; the reset command
        /// uses the same check.
        /// </summary>
        private bool CanApplyVerifierPerformanceProfilerShowData(object parameter)
        {
            return MainViewModel.SimulationViewModel.data.simulation is MW.Simulations.VerificationSimulation;
        }

        /// <summary>
        /// Returns true when SkipProfilingReset in section DebugEngine reads true from
        /// VerifierEngine.ini in the executing assembly's folder or in its parent folder. With warn
        /// set and the flag off in both, a warning dialog names the flag and file before false is
        /// returned.
        /// </summary>
        public bool IsSkipProflingCutsimEnabled(bool warn)
        {

            string flagName = "SkipProfilingReset";
            string sectionName = "DebugEngine";
            string iniPath = "VerifierEngine.ini";

            // The search starts from the folder of the executing assembly, not from the current
            // working directory.
            string loc = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // Any tries the paths in order and stops at the first true. For an assembly at
            // C:\app\bin\UBVS.exe it reads C:\app\bin\VerifierEngine.ini, then
            // C:\app\bin\..\VerifierEngine.ini only if the first gave false. The false passed to
            // GetBool is the same for both paths.
            bool enabled = new[] {
                Path.Combine(Path.GetDirectoryName(loc), iniPath),
                Path.Combine(Path.GetDirectoryName(loc), "..", iniPath)
                }.Any(path => {
                    return MW.Misc.IniFileService.GetBool(sectionName, flagName, false, path);
                });

            // Only the combination of a disabled flag and warn set shows the dialog; with warn
            // false the method is a silent query.
            if (!enabled && warn)
                MainViewModel.WindowService.ShowWarning($@"""{flagName}=1"" in {iniPath} is required for this profiling to work correctly.", "Ini flag not set");

            return enabled;
        }

        private void ApplyVerifierPerformanceProfilerShowData(object parameter)
        {
            ExecuteAction(() =>
            {
                // A direct cast, so a simulation that is no longer a VerificationSimulation throws
                // InvalidCastException inside ExecuteAction.
                MW.Simulations.VerificationSimulation vs = (MW.Simulations.VerificationSimulation)MainViewModel.SimulationViewModel.data.simulation;

                // Do this check: If SkipProfilingReset=0, all we get in the profile is 0.000 us on all entries.

                IsSkipProflingCutsimEnabled(true);

                // Each of these checks only shows a warning; the report is built and opened
                // afterwards whether or not any warning appeared.
                if (UbvsIniParams.QualityDrawBackgroundEnabled)
                    MainViewModel.WindowService.ShowWarning(@"Stock Refinement should be turned off (""QualityDrawBackgroundEnabled=0"") for this profiling to work correctly.", "Ini flag not set");

                // One warning is shown if any verifier instance uses the HFIELD data model,
                // however many instances do.
                if (vs.Verifier.AllInstances.Any(x => x.DataModel == WorkpieceRepresentation.HFIELD))
                    MainViewModel.WindowService.ShowWarning($@"The 5-axis stock model is required. At least one stock uses the height-field model. Enforce 5-axis stock model!", "Wrong stock model");

                // Benchmarks come only from the first verifier instance, and First throws if
                // AllInstances is empty. Times are multiplied by TimeSpan.TicksPerSecond
                // (10,000,000) and truncated to long ticks, so a TotalTime of 0.25 becomes
                // 2,500,000 ticks. Entries whose names start with IntersectMove_, TriangulateStock
                // or MillTurnConversion, or contain Heal, are dropped before formatting.
                var records = vs.Verifier.AllInstances
                    .First().InternalVerifier.ExperimentalMethods.GetBenchmarks()
                    .Select(x => new MW.Util.Profiling.ScopeInfo(x.Name, x.CallCount, (long)(x.TotalTime * TimeSpan.TicksPerSecond), (long)(x.MaxTime * TimeSpan.TicksPerSecond)))
                    .Where(x => !x.Name.StartsWith("IntersectMove_") && !x.Name.StartsWith("TriangulateStock") && !x.Name.StartsWith("MillTurnConversion") && !x.Name.Contains("Heal"))
                    .ToArray();

                // The total is taken after filtering, so the dropped entries do not count toward
                // it.
                TimeSpan totalTime = records.Sum(x => x.TotalDuration);

                // Max throws on an empty sequence, so an empty record set uses 0; for names Cut
                // and Render the width is 6.
                var maxLength = records.Any() ? records.Max(x => x.Name.Length) : 0;

                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (var sw = new StreamWriter(filename))
                {
                    // The filtered records, their summed duration and the longest name length are
                    // handed to Profiler.FormatScopeInfos, and its text is written as one line.
                    sw.WriteLine(MW.Util.Profiling.Profiler.FormatScopeInfos(records, totalTime, maxLength));
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region VerifierPerformanceProfilerResetData
        private DelegateCommand _VerifierPerformanceProfilerResetDataCommand = null;

        public ICommand VerifierPerformanceProfilerResetDataCommand
        {
            get
            {
                if (_VerifierPerformanceProfilerResetDataCommand == null)
                {
                    _VerifierPerformanceProfilerResetDataCommand = new DelegateCommand(ApplyVerifierPerformanceProfilerResetData, CanApplyVerifierPerformanceProfilerResetData);
                }
                return _VerifierPerformanceProfilerResetDataCommand;
            }
        }

        private bool CanApplyVerifierPerformanceProfilerResetData(object parameter)
        {
            return MainViewModel.SimulationViewModel.data.simulation is MW.Simulations.VerificationSimulation;
        }

        private void ApplyVerifierPerformanceProfilerResetData(object parameter)
        {
            ExecuteAction(() =>
            {
                // Direct cast as in the show command; a non-verification simulation throws
                // InvalidCastException inside ExecuteAction.
                MW.Simulations.VerificationSimulation sim = (MW.Simulations.VerificationSimulation)MainViewModel.SimulationViewModel.data.simulation;

                // Resets only the first verifier instance, the same instance the show command
                // reads its benchmarks from.
                sim.Verifier.AllInstances.First().InternalVerifier.ExperimentalMethods.ResetBenchmarks();
            });
        }
        #endregion

        #region MemoryProfilerShowInstances
        private DelegateCommand _MemoryProfilerShowInstancesCommand = null;

        public ICommand MemoryProfilerShowInstancesCommand
        {
            get
            {
                if (_MemoryProfilerShowInstancesCommand == null)
                {
                    _MemoryProfilerShowInstancesCommand = new DelegateCommand(ApplyMemoryProfilerShowInstances);
                }
                return _MemoryProfilerShowInstancesCommand;
            }
        }

        private void ApplyMemoryProfilerShowInstances(object parameter)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (var sw = new StreamWriter(filename))
                {
                    // Writes the text InstanceTracker.ToString returns when passed true, in a
                    // single WriteLine.
                    sw.WriteLine(MW.Util.InstanceTracker.ToString(true));
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region ReloadDefaultView
        private DelegateCommand _ReloadDefaultViewCommand = null;

        public ICommand ReloadDefaultViewCommand
        {
            get
            {
                if (_ReloadDefaultViewCommand == null)
                {
                    _ReloadDefaultViewCommand = new DelegateCommand(ApplyReloadDefaultView);
                }
                return _ReloadDefaultViewCommand;
            }
        }

        private void ApplyReloadDefaultView(object parameter)
        {
            ExecuteAction(() =>
            {
                // Asks the main viewport to return to its default camera view, passing true to
                // SetDefaultCameraView.
                MainViewModel.OpenGL.MainViewport.SetDefaultCameraView(true);
            });
        }
        #endregion

        #region SaveInitialStockMesh
        private DelegateCommand _SaveInitialStockMeshCommand = null;

        public ICommand SaveInitialStockMeshCommand
        {
            get
            {
                if (_SaveInitialStockMeshCommand == null)
                {
                    _SaveInitialStockMeshCommand = new DelegateCommand(ApplySaveInitialStockMesh);
                }
                return _SaveInitialStockMeshCommand;
            }
        }

        /// <summary>
        /// Shows one save dialog per stock in enumeration order; a cancelled dialog returns null
        /// and only that stock is skipped before the loop moves on. The handler runs without
        /// ExecuteAction.
        /// </summary>
        private void ApplySaveInitialStockMesh(object parameter)
        {
            foreach (var item in MainViewModel.SimulationData.Kinematics.Stocks)
            {
                // Each stock entry is a key and value pair; the value is the mesh that gets
                // written.
                var mesh = item.Value;
                // The filter offers STL files first, then all files; the remaining arguments are
                // passed to ShowSaveDialog as null, false and true.
                string filename = MainViewModel.WindowService.ShowSaveDialog("STL files(*.stl)|*.stl|All Files (*.*)|*.*", null, null, null, null, false, true);
                if (filename != null)
                {
                    MW.__nce299e4a9e97d72270e12ead.WriteSTL(filename, mesh);
                }
            }
        }
        #endregion

        #region SaveWorkpieceMesh
        private DelegateCommand _SaveWorkpieceMeshCommand = null;

        public ICommand SaveWorkpieceMeshCommand
        {
            get
            {
                if (_SaveWorkpieceMeshCommand == null)
                {
                    _SaveWorkpieceMeshCommand = new DelegateCommand(ApplySaveWorkpieceMesh);
                }
                return _SaveWorkpieceMeshCommand;
            }
        }

        /// <summary>
        /// Same per-item flow as the stock export, one save dialog per workpiece with cancel
        /// skipping that item, and also without ExecuteAction.
        /// </summary>
        private void ApplySaveWorkpieceMesh(object parameter)
        {
            foreach (var item in MainViewModel.SimulationData.Kinematics.Workpieces)
            {
                string filename = MainViewModel.WindowService.ShowSaveDialog("STL files(*.stl)|*.stl|All Files (*.*)|*.*", null, null, null, null, false, true);
                if (filename != null)
                {
                    MW.__nce299e4a9e97d72270e12ead.WriteSTL(filename, item.Value);
                }
            }
        }
        #endregion

        #region ShowSimulationSettingsXml
        private DelegateCommand _ShowSimulationSettingsXmlCommand = null;

        public ICommand ShowSimulationSettingsXmlCommand
        {
            get
            {
                if (_ShowSimulationSettingsXmlCommand == null)
                {
                    _ShowSimulationSettingsXmlCommand = new DelegateCommand(ApplyShowSimulationSettingsXml);
                }
                return _ShowSimulationSettingsXmlCommand;
            }
        }

        private void ApplyShowSimulationSettingsXml(object parameter)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (var sw = new StreamWriter(filename))
                {
                    // The settings serialize straight into the stream, so the file holds exactly
                    // what Serialize writes, with no extra header.
                    MainViewModel.SimulationData.Settings.Serialize(sw);
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region ShowKeyboardAndMouseBindings
        private DelegateCommand _ShowKeyboardAndMouseBindingsCommand = null;

        public ICommand ShowKeyboardAndMouseBindingsCommand
        {
            get
            {
                if (_ShowKeyboardAndMouseBindingsCommand == null)
                {
                    _ShowKeyboardAndMouseBindingsCommand = new DelegateCommand(ApplyShowKeyboardAndMouseBindings);
                }
                return _ShowKeyboardAndMouseBindingsCommand;
            }
        }

        private void ApplyShowKeyboardAndMouseBindings(object parameter)
        {
            // Runs without ExecuteAction, unlike most report commands.
            string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
            using (var sw = new StreamWriter(filename))
            {
                // The file has two sections, keyboard then mouse, each with a title, a line of
                // hashes and the bindings text, separated by one blank line.
                sw.WriteLine("Keyboard Bindings");
                sw.WriteLine("#################");
                // Startup info is fetched again for each section; both calls pass the same
                // SimulationData.
                sw.WriteLine(WelrivikUtil.GetWelrivikStartupInfo(MainViewModel.SimulationData).KeyBindings.ToString());
                sw.WriteLine();
                sw.WriteLine("Mouse Bindings");
                sw.WriteLine("#################");
                sw.WriteLine(WelrivikUtil.GetWelrivikStartupInfo(MainViewModel.SimulationData).MouseMoveBindings.ToString());
            }
            tmpFileRegister.RegisterFile(filename);
            Process.Start(filename);
        }
        #endregion

        #region ShowActiProResourceStrings
        private DelegateCommand _ShowActiProResourceStringsCommand = null;

        public ICommand ShowActiProResourceStringsCommand
        {
            get
            {
                if (_ShowActiProResourceStringsCommand == null)
                {
                    _ShowActiProResourceStringsCommand = new DelegateCommand(ApplyShowActiProResourceStrings);
                }
                return _ShowActiProResourceStringsCommand;
            }
        }

        /// <summary>
        /// Builds a resource listing for four ActiPro assemblies in one temp file, one section per
        /// pair of string class and name enum.
        /// </summary>
        private void ApplyShowActiProResourceStrings(object parameter)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (StreamWriter sw = new StreamWriter(filename))
                {
                    // Takes the string class and its name enum and writes a section headed by the
                    // class's full name, followed by one entry per enum name and a dashed
                    // separator.
                    Action<Type,Type> printRes = (sr,srname) =>
                    {
                        string name = sr.FullName;
                        sw.WriteLine(name);
                        sw.WriteLine();

                        // Looks up the public GetString overload that takes one string; it is
                        // invoked below with a null target, which works only for a static method.
                        var getString = sr.GetMethod("GetString", new[] { typeof(string) });

                        // The enum's names, not its values, are used as lookup keys, so the order
                        // in the file follows Enum.GetNames.
                        string[] names = Enum.GetNames(srname);
                        foreach (var item in names)
                        {
                            // Names that start with Ex are skipped and get no entry.
                            if (item.StartsWith("Ex"))
                                continue;

                            // Gets the localized text for the enum name; the result is an object
                            // and is formatted as-is.
                            var str = getString.Invoke(null, new object[] { item });

                            // Each entry is a data element with xml:space preserve and a nested
                            // value element across three lines. For a name Close whose text is
                            // Close Window it gives a data element named Close holding a value
                            // element with Close Window.
                            var fstr = string.Format(@"  <data name=""{0}"" xml:space=""preserve"">" + Environment.NewLine + @"    <value>{1}</value>" + Environment.NewLine + @"  </data>", item, str);
                            sw.WriteLine(fstr);
                        }
                        sw.WriteLine();
                        sw.WriteLine("------------------");
                        sw.WriteLine();
                    };

                    // The four pairs are written in this fixed order, grids, ribbon, docking,
                    // editors, all inside the same using block so one file holds every section.
                    printRes(typeof(ActiproSoftware.Products.Grids.SR), typeof(ActiproSoftware.Products.Grids.SRName));
                    printRes(typeof(ActiproSoftware.Products.Ribbon.SR), typeof(ActiproSoftware.Products.Ribbon.SRName));
                    printRes(typeof(ActiproSoftware.Products.Docking.SR), typeof(ActiproSoftware.Products.Docking.SRName));
                    printRes(typeof(ActiproSoftware.Products.Editors.SR), typeof(ActiproSoftware.Products.Editors.SRName));
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region ShowCameraView
        private DelegateCommand _ShowCameraViewCommand = null;

        public ICommand ShowCameraViewCommand
        {
            get
            {
                if (_ShowCameraViewCommand == null)
                {
                    _ShowCameraViewCommand = new DelegateCommand(ApplyShowCameraView);
                }
                return _ShowCameraViewCommand;
            }
        }

        private void ApplyShowCameraView(object parameter)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (var sw = new StreamWriter(filename))
                {
                    // Uses Write rather than WriteLine, so the file ends exactly where the camera
                    // view's text ends.
                    sw.Write(MainViewModel.OpenGL.CurrentViewport.CameraView.ToString());
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region CauseUncaughtException
        private DelegateCommand _CauseUncaughtExceptionCommand = null;

        public ICommand CauseUncaughtExceptionCommand
        {
            get
            {
                if (_CauseUncaughtExceptionCommand == null)
                {
                    _CauseUncaughtExceptionCommand = new DelegateCommand(ApplyCauseUncaughtException);
                }
                return _CauseUncaughtExceptionCommand;
            }
        }

        /// <summary>
        /// Throws directly from the handler, outside ExecuteAction, so the exception leaves the
        /// command unhandled here; the UI thread test below throws inside ExecuteAction instead.
        /// </summary>
        private void ApplyCauseUncaughtException(object parameter)
        {
            throw new Exception("This is a test exception and is by design uncaught");
        }
        #endregion

        #region CauseAccessViolation
        private DelegateCommand _CauseAccessViolationCommand = null;

        public ICommand CauseAccessViolationCommand
        {
            get
            {
                if (_CauseAccessViolationCommand == null)
                {
                    _CauseAccessViolationCommand = new DelegateCommand(ApplyCauseAccessViolation);
                }
                return _CauseAccessViolationCommand;
            }
        }

        private void ApplyCauseAccessViolation(object parameter)
        {
            ExecuteAction(() =>
            {
                // The access violation is triggered inside ExecuteAction, unlike the uncaught
                // exception test above.
                AccessViolationTest.CauseAccessViolation();
            });
        }
        #endregion

        #region UIThreadException
        private DelegateCommand _UIThreadExceptionCommand = null;

        public ICommand UIThreadExceptionCommand
        {
            get
            {
                if (_UIThreadExceptionCommand == null)
                {
                    _UIThreadExceptionCommand = new DelegateCommand(ApplyUIThreadException, ApplyCanUIThreadException);
                }
                return _UIThreadExceptionCommand;
            }
        }

        /// <summary>
        /// Always true, so the command is always enabled.
        /// </summary>
        private bool ApplyCanUIThreadException(object parameter)
        {
            return true;
        }

        private void ApplyUIThreadException(object parameter)
        {
            // The lambda throws as soon as ExecuteAction runs it, so this exercises the path
            // through ExecuteAction rather than a raw exception from the handler.
            ExecuteAction(
                () => { throw new Exception("Test exception in UI thread"); }
            );
        }



        #endregion

        #region ForceFullGarbageCollection
        private DelegateCommand _ForceFullGarbageCollectionCommand = null;

        public ICommand ForceFullGarbageCollectionCommand
        {
            get
            {
                if (_ForceFullGarbageCollectionCommand == null)
                {
                    _ForceFullGarbageCollectionCommand = new DelegateCommand(ApplyForceFullGarbageCollection);
                }
                return _ForceFullGarbageCollectionCommand;
            }
        }

        private void ApplyForceFullGarbageCollection(object parameter)
        {
            ExecuteAction(() => {
                // Collects every generation up to GC.MaxGeneration in forced mode, then calls
                // WaitForFullGCComplete.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced); GC.WaitForFullGCComplete();
            });
        }
        #endregion

        #region CaptureScreenshot
        private DelegateCommand _CaptureScreenshotCommand = null;

        public ICommand CaptureScreenshotCommand
        {
            get
            {
                if (_CaptureScreenshotCommand == null)
                {
                    _CaptureScreenshotCommand = new DelegateCommand(ApplyCaptureScreenshot);
                }
                return _CaptureScreenshotCommand;
            }
        }

        private void ApplyCaptureScreenshot(object parameter)
        {
            ExecuteAction(() => {
                // The service's size is converted to a System.Drawing size so the bitmap and the
                // lock rectangle below both match it exactly.
                System.Drawing.Size size = MW.Util.TypeConverter.CastToDrawing(MainViewModel.ScreenshotService.GetSize(false));
                // A 32 bits per pixel ARGB bitmap gives the service a buffer of width times 4
                // bytes per row, for example 1920 by 1080 gives 7680 bytes per row.
                using (var bm = new System.Drawing.Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    // Locking the bits for writing exposes Scan0, the pointer to the pixel buffer
                    // the screenshot service fills directly.
                    var bd = bm.LockBits(new System.Drawing.Rectangle(0, 0, size.Width, size.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    // The capture happens before the save dialog opens, so the picture shows the
                    // view as it was when the command ran.
                    MainViewModel.ScreenshotService.GetScreenshot(bd.Scan0, new Rect(MW.Util.TypeConverter.CastToWindows(size)));
                    // UnlockBits must come before Save, which writes the pixels the service
                    // filled; a cancelled dialog leaves the bitmap to be disposed by the using
                    // block without saving.
                    bm.UnlockBits(bd);
                    string filename = MainViewModel.WindowService.ShowSaveDialog("PNG files(.png)|*.png|All Files (*.*)|*.*", "Save screenshot", null, null, null, false, true);
                    if (filename != null)
                    {
                        bm.Save(filename);
                    }
                }
            });
        }
        #endregion

        #region AddCustomMeshToScene
        private DelegateCommand _AddCustomMeshToSceneCommand = null;

        public ICommand AddCustomMeshToSceneCommand
        {
            get
            {
                if (_AddCustomMeshToSceneCommand == null)
                {
                    _AddCustomMeshToSceneCommand = new DelegateCommand(ApplyAddCustomMeshToScene);
                }
                return _AddCustomMeshToSceneCommand;
            }
        }

        private void ApplyAddCustomMeshToScene(object parameter)
        {
            ExecuteAction(() => {
                // A cancelled dialog returns null and nothing else happens.
                string[] filenames = MainViewModel.WindowService.ShowOpenMultiFileDialog("STL files(.stl)|*.stl|All Files (*.*)|*.*", "Custom mesh");
                if(filenames != null)
                {
                    // The busy cursor is entered before the meshes are loaded; EnterAutoLeave is
                    // called with no explicit leave in this method.
                    MainViewModel.BusyCursorContext.EnterAutoLeave();
                    // All file loading and mesh adding happen inside the callback passed to
                    // InvokeIfNotCleanedUp, with the rendering object it supplies.
                    MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp(rendering =>
                    {
                        foreach (string filename in filenames)
                        {
                            // Each file gets its own mesh created with the simulation's units
                            // before the STL is read into it.
                            MW.Meshf gm = new MW.Meshf(MainViewModel.SimulationData.Units);
                            MW.__nce299e4a9e97d72270e12ead.ReadSTL(filename, gm);

                            // Each mesh is drawn without edges and with a white front color, then
                            // added to the rendering's additional meshes; the remove command
                            // clears them all at once.
                            MeshRenderer mr = new MeshRenderer(gm);
                            mr.ShowEdges = false;
                            mr.MeshFrontColor = System.Drawing.Color.White;
                            rendering.AddAdditionalMeshes(mr);
                        }
                    });
                }
            });
        }
        #endregion

        #region RemoveCustomMeshesInScene
        private DelegateCommand _RemoveCustomMeshesInSceneCommand = null;

        public ICommand RemoveCustomMeshesInSceneCommand
        {
            get
            {
                if (_RemoveCustomMeshesInSceneCommand == null)
                {
                    _RemoveCustomMeshesInSceneCommand = new DelegateCommand(ApplyRemoveCustomMeshesInScene);
                }
                return _RemoveCustomMeshesInSceneCommand;
            }
        }

        private void ApplyRemoveCustomMeshesInScene(object parameter)
        {
            ExecuteAction(() =>
            {
                // Clears every additional mesh in one call, so meshes from several add commands
                // cannot be removed one by one here.
                MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp(rendering => {
                    rendering.ClearAdditionalMeshes();
                });
            });
        }
        #endregion

        #region ShowMwApiTextLog
        private DelegateCommand _ShowMwApiTextLogCommand = null;

        public ICommand ShowMwApiTextLogCommand
        {
            get
            {
                if (_ShowMwApiTextLogCommand == null)
                {
                    _ShowMwApiTextLogCommand = new DelegateCommand(ApplyShowMwApiTextLog);
                }
                return _ShowMwApiTextLogCommand;
            }
        }

        private void ApplyShowMwApiTextLog(object parameter)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                // The nested usings dispose the text writer first and the StreamWriter second; the
                // log is processed as text into the file with null as the second argument.
                using (StreamWriter sw = new StreamWriter(filename))
                using (SimulationStreamTextWriter sstw = new SimulationStreamTextWriter(sw))
                    MainViewModel.SimulationData.ApiLog.Process(sstw, null);
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region ShowWelrivikApiTextLog
        private DelegateCommand _ShowWelrivikApiTextLogCommand = null;

        public ICommand ShowWelrivikApiTextLogCommand
        {
            get
            {
                if (_ShowWelrivikApiTextLogCommand == null)
                {
                    _ShowWelrivikApiTextLogCommand = new DelegateCommand(ApplyShowWelrivikApiTextLog);
                }
                return _ShowWelrivikApiTextLogCommand;
            }
        }

        private void ApplyShowWelrivikApiTextLog(object parameter)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                // The same ApiLog as the text log is processed, but through
                // WelrivikDataStreamAtfLogger, so only the output format differs between the two
                // commands.
                using (StreamWriter sw = new StreamWriter(filename))
                using (WelrivikDataStreamAtfLogger mdsatfl = new WelrivikDataStreamAtfLogger(sw))
                    MainViewModel.SimulationData.ApiLog.Process(mdsatfl, null);
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion

        #region ShowIofMachine
        private DelegateCommand showIofMachineCommand = null;

        /// <summary>
        /// Unlike most command properties here, this one and the reinstantiate command are typed
        /// DelegateCommand instead of ICommand.
        /// </summary>
        public DelegateCommand ShowIofMachineCommand
        {
            get
            {
                if (showIofMachineCommand == null)
                {
                    showIofMachineCommand = new DelegateCommand(ApplyShowIofMachine, CanApplyShowIofMachine);
                }
                return showIofMachineCommand;
            }
        }

        /// <summary>
        /// Enabled only when SimulationData has a machine tree, which the write below passes on to
        /// MachineTreeUtil.
        /// </summary>
        private bool CanApplyShowIofMachine(object obj)
        {
            return MainViewModel.SimulationData.MachineTree != null;
        }

        private void ApplyShowIofMachine(object obj)
        {
            ExecuteAction(() =>
            {
                string filename = MW.Util.TempFileRegister.GetRandomTempFileName(".txt");
                using (StreamWriter sw = new StreamWriter(filename))
                {
                    // MachineTreeUtil.Write writes the whole tree into the open stream before the
                    // file is registered and started.
                    MachineTreeUtil.Write(MainViewModel.SimulationData.MachineTree, sw);
                }
                tmpFileRegister.RegisterFile(filename);
                Process.Start(filename);
            });
        }
        #endregion
        #region ReinstatiateSimulation
        private DelegateCommand reinstatiateSimulationCommand = null;

        public DelegateCommand ReinstatiateSimulationCommand
        {
            get
            {
                if (reinstatiateSimulationCommand == null)
                {
                    reinstatiateSimulationCommand = new DelegateCommand(ApplyReinstatiateSimulation, CanApplyReinstatiateSimulation);
                }
                return reinstatiateSimulationCommand;
            }
        }

        private bool CanApplyReinstatiateSimulation(object obj)
        {
            // Always true, so the command can run in any mode.
            return true;
        }

        private void ApplyReinstatiateSimulation(object obj)
        {
            ExecuteAction(() =>
            {
                SettingsCategoryFlags flag;
                // The checks run in order, so backplot wins over verification and manual is the
                // fallback; with both IsBackplot and IsVerification true, BACKPLOT is sent.
                if (MainViewModel.IsBackplot)
                {
                    flag = SettingsCategoryFlags.BACKPLOT;
                }
                else if (MainViewModel.IsVerification)
                {
                    flag = SettingsCategoryFlags.VERIFICATION;
                }
                else
                {
                    flag = SettingsCategoryFlags.MANUAL;
                }
                // The choice of mode is handed to the settings object as a category flag; this
                // command only raises the request and does not rebuild anything itself.
                MainViewModel.SimulationData.Settings.FireSimulationReinstantiationRequired(flag);
            });
        }
        #endregion

    }
}
