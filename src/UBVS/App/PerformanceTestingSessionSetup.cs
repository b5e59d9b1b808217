/*
 * Once the simulation data stream completes, playback is fast-forwarded and the main window is
 * then asked to close. Setup only subscribes the handler, so nothing happens until
 * DataStreamCompleted fires.
 */
using System;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.ViewModels;
using UBVS.WpfUtils;

namespace UBVS.App
{
    public class PerformanceTestingSessionSetup : MarshalByRefObject, ISessionSetup
    {
        public void Setup(IMainViewModel mainViewModel, ISimulationStreamEvents simulationStreamEvents, WpfContext wpfContext)
        {
            simulationStreamEvents.DataStreamCompleted += (s, e) =>
                                                               {
                                                                   mainViewModel.SimulationViewModel.data.player.FastForward();
                                                                   // The close request runs through the player's
                                                                   // PerformAction and is queued on the WPF context
                                                                   // with InvokeAsync, and the task it returns is
                                                                   // passed to the global exception handler.
                                                                   mainViewModel.SimulationViewModel.data.player.PerformAction(true, () =>
                                                                       ExceptionHandler.GlobalInstance.HandleExceptionWithContinuation(
                                                                           wpfContext.InvokeAsync(
                                                                               () => mainViewModel.WindowViewModel.RequestClose())));
                                                               };
        }
    }
}
