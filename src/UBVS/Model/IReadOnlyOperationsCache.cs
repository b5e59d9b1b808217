/*
 * Read-only view of cached operations: verify and machine operations, column formats keyed by
 * integer, the cached API log, stock position, and predecessor lookup.
 */
using System.Collections.Generic;

using MeldeRix;

namespace UBVS.Model
{
	public interface IReadOnlyOperationsCache
	{
		IReadOnlyList<VerifyOperation> VerifyOperations { get; }
		IReadOnlyList<MachineOperation> MachineOperations { get; }
		IReadOnlyDictionary<int, MeldeRix.IColumnId[]> MachineOperationFormats { get; }

		CachedSimulation ApiLog { get; }
		TransformationMatrixManagedD StockPosition { get; }

		VerifyOperation FindPredecessor(VerifyOperation op);
	}
}
