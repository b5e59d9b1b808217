/*
 * Events raised while a simulation stream is received; ResetRequired carries CancelEventArgs, so
 * subscribers can set a Cancel flag the raiser can inspect.
 */
using System;
using System.ComponentModel;
using VELDEREL.Model;

namespace UBVS.Model
{
	public interface ISimulationStreamEvents
	{
		event EventHandler SetStockCompleted;
		event CancelEventHandler ResetRequired;
		event EventHandler WelrivikDataCompleted;
		event EventHandler DataStreamCompleted;
		event EventHandler MoveAdded;
		event EventHandler<ManualControlAxesSetArgs> ManualControlAxesSet;
	}
}
