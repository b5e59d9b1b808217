/*
 * Declares state shared across sessions: simulation settings keyed by global settings type, an
 * event listener, and an optional read-only operations cache replaced through
 * SetNewOperationsCache, while caches registered as invalid are disposed separately.
 */
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.SimulationSettings;
using MeldeRix.Util;

using UBVS.Model;

namespace UBVS.App
{
	public interface IMultiSessionData
	{
		IDictionary<GlobalSettingsType, SimulationSettings> Settings { get; }
		IWelrivikUbvsEventListener EventListener { get; set; }

		IOptional<IReadOnlyOperationsCache> OperationsCache { get; }

		void SetNewOperationsCache(Optional<OperationsCache> operationsCache, bool containsAppendedOperations);
		void AddInvalidOperationsCache(OperationsCache operationsCache);
		void DisposeInvalidOperationCaches();
	}
}
