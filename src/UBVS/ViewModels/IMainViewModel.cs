/*
 * Root view model of the application: it exposes the simulation data provider, shared services for
 * windows, busy cursor, screenshots, layout and events, the child view models, and flags such as
 * IsMachineSimulation, IsVerification, IsBackplot, IsJogMachine, IOFFlavour and ExternalPost.
 */
using MeldeRix;
using MeldeRix.Util;
using UBVS.ViewModels.Interfaces;

namespace UBVS.ViewModels
{
  public interface IMainViewModel
  {
    DataProvider SimulationData { get; }
    Interfaces.IWindowService WindowService { get; }
    IBusyCursorContext BusyCursorContext { get; }
    IScreenshotService ScreenshotService { get; }
    ILayoutSerializer LayoutSerializer { get; }
    IWindowViewModel WindowViewModel { get; }
    IWelrivikUbvsEventListener EventListener { get; }
    SimulationViewModel SimulationViewModel { get; }
    /// <summary>
    /// Wrapped in Optional, so a main view model may have no machine view model.
    /// </summary>
    Optional<MachineViewModel> MachineViewModel { get; }
    ParameterViewModel ParameterViewModel { get; }
    OpenGLViewModel OpenGL { get; }
    bool IsMachineSimulation { get; }
    bool IsVerification { get; }
    bool IsBackplot { get; }
    bool IsJogMachine { get; }
    bool IOFFlavour { get; }
    bool ExternalPost { get; }

    /// <summary>
    /// Maps the modified SettingsCategoryFlags to an Optional string, which may hold no value.
    /// </summary>
    Optional<string> GetSimulationsThatRequireReset(SettingsCategoryFlags modifiedCategories);
  }
}
