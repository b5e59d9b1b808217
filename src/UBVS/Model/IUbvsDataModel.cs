/*
 * Exposes a simulation model to the UI: data provider, player, simulation and settings, flags for
 * the kind of run such as verify, backplot, machine simulation or jog, an overlay string
 * collection, and a settable selection mode alongside a SelectionModeChanged event.
 */
using System;

using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using UBVS.WpfUtils.Collections;


namespace UBVS.Model
{
	public interface IUbvsDataModel
	{
		DataProvider DataProvider { get; }
		MeldeRix.WelrivikUbvsSelectionMode DefaultSelectionMode { get; }
		bool IOFFlavour { get; }
		bool IsBackplot { get; }
		bool IsJogMachine { get; }
		bool IsMachineSimulation { get; }
		bool IsVerify { get; }
		UniqueObservableCollection<string> overlay { get; }
		MeldeRix.ISimStreamParameterAdapter paramAdapter { get; }
		ISimulationPlayer player { get; }
		WelrivikUbvsSelectionMode SelectionMode { get; set; } 
		MeldeRix.Simulations.ISimulation simulation { get; }
		MeldeRix.SimulationSettings.SimulationSettings SimulationSettings { get; }

		event EventHandler SelectionModeChanged;

		void Dispose();
	}
}
