/*
 * Carries a set of simulation conditions as event data, and defaults to
 * SimulationConditions.NoConditions when constructed without arguments.
 */
using System;
using MeldeRix;

namespace VELDEREL.Model
{
	public class SimulationConditionEventArgs : EventArgs
	{
		public SimulationConditionEventArgs()
		{
			Conditions = SimulationConditions.NoConditions;
		}

		public SimulationConditionEventArgs(SimulationConditions conditions)
		{
			Conditions = conditions;
		}

		public SimulationConditions Conditions { get; set; }
	}
}
