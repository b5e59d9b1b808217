/*
 * Implements IMainViewModel for tests, with only the simulation data, window service, busy cursor
 * context and simulation view model settable. Every other member throws NotSupportedException, so
 * a test fails as soon as the code under test reads one of them.
 */
using System;
using MeldeRix;
using MeldeRix.Util;
using UBVS.ViewModels;
using UBVS.ViewModels.Interfaces;

namespace UBVS.Tests.ViewModels
{
    /// <summary>The main view model as a child view model sees it: the session's data and the window service.</summary>
    internal sealed class TestMainViewModel : IMainViewModel
    {
        public DataProvider SimulationData { get; set; }
        public IWindowService WindowService { get; set; }
        public IBusyCursorContext BusyCursorContext { get; set; }
        /// <summary>
        /// Throwing instead of returning null makes an unexpected dependency fail at the point of
        /// access rather than later with a null reference.
        /// </summary>
        public IScreenshotService ScreenshotService => throw new NotSupportedException();
        public ILayoutSerializer LayoutSerializer => throw new NotSupportedException();
        public IWindowViewModel WindowViewModel => throw new NotSupportedException();
        public IWelrivikUbvsEventListener EventListener => throw new NotSupportedException();
        public SimulationViewModel SimulationViewModel { get; set; }
        public Optional<MachineViewModel> MachineViewModel => throw new NotSupportedException();
        public ParameterViewModel ParameterViewModel => throw new NotSupportedException();
        public OpenGLViewModel OpenGL => throw new NotSupportedException();
        public bool IsMachineSimulation => throw new NotSupportedException();
        public bool IsVerification => throw new NotSupportedException();
        public bool IsBackplot => throw new NotSupportedException();
        public bool IsJogMachine => throw new NotSupportedException();
        public bool IOFFlavour => throw new NotSupportedException();
        public bool ExternalPost => throw new NotSupportedException();
        /// <summary>
        /// This method throws like the properties, so code that asks which simulations need a reset
        /// cannot run against this class.
        /// </summary>
        public Optional<string> GetSimulationsThatRequireReset(SettingsCategoryFlags modifiedCategories) => throw new NotSupportedException();
    }
}
