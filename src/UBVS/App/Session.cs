/*
 * Wraps one DataProvider and a SimulationStream that are tied to the launcher's shared
 * MultiSessionData. The stream's CanBeLaunched event is passed on as ReadyToShowWindow.
 * GetOperationsAppendingStream marks the provider data incomplete. It then builds a second stream
 * on the main window's dispatcher, hands it the setup stream's data and invalidates each
 * simulation's views. Settings come from one of two handlers. When an explicit XML path is given,
 * settings are rebuilt from that file for this session. Otherwise they are built once per settings
 * type and stored in MultiSessionData for reuse by later sessions.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using MeldeRix;
using MeldeRix.Api;
using MeldeRix.SimulationSettings;
using MeldeRix.Simulations;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.Properties;
using UBVS.ViewModels;
using UBVS.Views;
using VELDEREL.Model;

namespace UBVS.App
{
    public class Session : ISession, IDisposable
    {
        bool disposed;

        readonly IUbvsLauncher launcher;
        readonly Optional<ISessionSetup> setup;
        readonly SimulationStream simulationStream;
        readonly string pathToSettingsXml;
        bool isAlive = true;
        readonly DataProvider dataProvider;

        internal Session(
            IUbvsLauncher launcher,
            Optional<ISessionSetup> setup,
            string? pathToSettingsXml = null)
        {
            this.launcher = launcher;
            this.setup = setup;
            this.pathToSettingsXml = pathToSettingsXml; 

            // Each session owns its own DataProvider, which Dispose releases.
            dataProvider = new DataProvider(new NativeEngineAccessor());
            simulationStream = new SimulationStream(dataProvider, launcher.MultiSessionData);
            simulationStream.CanBeLaunched += SimulationStream_CanBeLaunched;
            // Both the handler chosen here and the one removed in Dispose depend on whether
            // pathToSettingsXml is null. Changing one test without the other would leave a handler
            // attached to the stream.
            if(pathToSettingsXml != null)
            {
                simulationStream.SetCustomSettings += SimulationStream_SetCustomSettingsFromPath;
            }
            else
            {
                simulationStream.SetCustomSettings += SimulationStream_SetCustomSettings;
            }
            
        }

        private void SimulationStream_CanBeLaunched(object? sender, EventArgs e)
        {
            ReadyToShowWindow?.Invoke(this, e);
        }

        ~Session()
        {
            Dispose(false);
        }

        /// <summary>
        /// Called with false from the finalizer, this only sets the flag. Handlers are detached and
        /// the provider is disposed only through Dispose.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                simulationStream.CanBeLaunched -= SimulationStream_CanBeLaunched;
                if(pathToSettingsXml != null)
                {
                    simulationStream.SetCustomSettings -= SimulationStream_SetCustomSettingsFromPath;
                }
                else
                {
                    simulationStream.SetCustomSettings -= SimulationStream_SetCustomSettings;
                }
                

                // Once disposed, the session reports not alive, so GetOperationsAppendingStream
                // throws from then on.
                isAlive = false;

                dataProvider.Dispose();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public ISimulationStream GetSetupStream()
        {
            return simulationStream;
        }

        public ISimulationStream GetOperationsAppendingStream()
        {
            // After NotifyEndSession or Dispose, appending operations is refused.
            if (!isAlive) throw new InvalidOperationException("Session already closed! Can't append operations.");

            // These three calls run on the caller's thread. The stream creation and the view-model
            // invalidation below run on the UI thread.
            dataProvider.VerifyOperations.Incopmlete();
            dataProvider.MachineOperations.Incopmlete();
            dataProvider.IOFData.Operations.Incopmlete();
            var mainWindow = launcher.MainWindow;

            // Dispatcher.Invoke blocks until the UI thread has run the delegate and returns its
            // result to the caller.
            return mainWindow.Dispatcher.Invoke(() =>
            {
                // Cached API calls are cleared before the new stream is created on the shared
                // provider.
                dataProvider.ApiLog.CachedApiCalls.Clear();

                var operationsAppendingStream = new SimulationStream(dataProvider, launcher.MultiSessionData);

                simulationStream.TransferData(operationsAppendingStream);

                // Every simulation's slider, move info and move list are invalidated so they
                // rebuild from the appended operations.
                foreach (var simulation in mainWindow.MultiSessionViewModel.MainViewModel.AllSimulations)
                {
                    simulation.InvalidateOperationSlider();
                    simulation.MoveInfo.Match(x => x.Invalidate());
                    simulation.MoveListViewModel.Match(x => x.Invalidate());
                }

                return operationsAppendingStream;
            });
        }

        public bool IsAlive()
        {
            return isAlive;
        }

        public event EventHandler ReadyToShowWindow;

        public void NotifyEndSession()
        {
            isAlive = false;
        }

        public void Setup(
            IMainViewModel mainViewModel,
            ISimulationStreamEvents simulationStreamEvents,
            WpfUtils.WpfContext wpfContext)
        {
            // Without a setup, only the dump-finished event is fired, and only if the view model
            // has a listener.
            setup.Match(x => x.Setup(mainViewModel, simulationStreamEvents, wpfContext),
                () =>
                {
                    mainViewModel.EventListener?.FireOnDumpFinished();
                    return;
                });
        }

        /// <summary>
        /// Used only when an explicit path was given. These settings are never stored in
        /// MultiSessionData, so each session builds them fresh.
        /// </summary>
        private void SimulationStream_SetCustomSettingsFromPath(object? sender, SetDefaultSettingsArgs args)
        {
            var mwDataProvider = (((SimulationStream)sender).MwDataProvider);
            var startupInfo = WelrivikUtil.GetWelrivikStartupInfo(mwDataProvider);
            args.SettingsProvider.ExtraTypes.Add(typeof(UbvsCustomSettings));
            args.SettingsProvider.Helper = new UbvsSimulationSettingsProviderHelper(startupInfo.IOFFlavour);
            // A missing file is logged as debug info only, and the session goes on with the
            // defaults created next.
            if (!File.Exists(pathToSettingsXml))
            {
                mwDataProvider.NotifierInfo.AddDebugInfo($"SettingsFile {pathToSettingsXml} was not found");
            }
            args.SettingsProvider.Instance = args.SettingsProvider.Helper.CreateDefaults(mwDataProvider.Units);
            // Deserializing after CreateDefaults lets values in the file override the defaults.
            if (File.Exists(pathToSettingsXml))
            {
                using (var reader = new StreamReader(pathToSettingsXml))
                {
                    args.SettingsProvider.Deserialize(reader);
                }
            }
            ((UbvsCustomSettings)args.SettingsProvider.Instance.CustomSettings).MotionControlRotCenter = startupInfo.MotionControllerRotPoint;
        }

        private void SimulationStream_SetCustomSettings(object? sender, SetDefaultSettingsArgs args)
        {
            var mwDataProvider = ((SimulationStream)sender).MwDataProvider;
            var startupInfo = WelrivikUtil.GetWelrivikStartupInfo(mwDataProvider);
            // For example, an IOF-flavoured startup reads and stores UBVSMT settings, and any
            // other startup uses UBVS.
            var settingType = startupInfo.IOFFlavour ? GlobalSettingsType.UBVSMT : GlobalSettingsType.UBVS;

            args.SettingsProvider.ExtraTypes.Add(typeof(UbvsCustomSettings));
            args.SettingsProvider.Helper = new UbvsSimulationSettingsProviderHelper(startupInfo.IOFFlavour);

            // Only the first session for a settings type builds settings. Later sessions get the
            // same stored instance, so changes made below are seen by all of them.
            if (!launcher.MultiSessionData.Settings.ContainsKey(settingType))
            {
                args.SettingsProvider.Instance = args.SettingsProvider.Helper.CreateDefaults(mwDataProvider.Units);

                // This local hides the field of the same name and holds the startup path, not the
                // constructor's argument.
                var pathToSettingsXml = startupInfo.PathInfo.PathToXmlSettings;
                // With CreateXmlFile set, a defaults file may be written at the path. Otherwise a
                // non-empty path with no file is only logged.
                if (startupInfo.PathInfo.CreateXmlFile)
                {
                    SettingsUtil.TryCreateDefaultsFileIfRequired(
                        pathToSettingsXml,
                        args.SettingsProvider);
                }
                else if (!string.IsNullOrEmpty(startupInfo.PathInfo.PathToXmlSettings) && !File.Exists(startupInfo.PathInfo.PathToXmlSettings))
                {
                    mwDataProvider.NotifierInfo.AddDebugInfo($"SettingsFile {startupInfo.PathInfo.PathToXmlSettings} was not found");
                }

                // This also reads a file that was just created above, if it was created.
                if (File.Exists(pathToSettingsXml))
                {
                    using (var reader = new StreamReader(pathToSettingsXml))
                    {
                        args.SettingsProvider.Deserialize(reader);
                    }
                }

                launcher.MultiSessionData.Settings[settingType] = args.SettingsProvider.Instance;
            }
            else
            {
                args.SettingsProvider.Instance = launcher.MultiSessionData.Settings[settingType];
            }

            // The rotation point is written on every call, also into a stored instance that other
            // sessions share.
            var settings = args.SettingsProvider.Instance;
            ((UbvsCustomSettings)settings.CustomSettings).MotionControlRotCenter = startupInfo.MotionControllerRotPoint;

            // The listener receives the sample file path and the collision tolerance narrowed to
            // float.
            launcher.MultiSessionData.EventListener?.SetUBVSStoredData(startupInfo.PathInfo.SampleFileNamePath
                , (float)settings.Tolerances.CollisionTolerance);
        }
    }
}
