/*
 * Configures a session from its main view model, stream events and WPF context.
 */
using UBVS.Model;
using UBVS.ViewModels;
using UBVS.WpfUtils;

namespace UBVS.App
{
	public interface ISessionSetup
	{
		void Setup(IMainViewModel mainViewModel, ISimulationStreamEvents simulationStreamEvents, WpfContext wpfContext);
	}
}
