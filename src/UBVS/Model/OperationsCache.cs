/*
 * Holds the verify operations, machine operations and per-id column formats for one simulation
 * log, plus a settable stock position, and exposes them read-only through
 * IReadOnlyOperationsCache. Disposing releases every operation in both lists and drops the log
 * reference, while the finalizer runs the same path without touching those members.
 */
using System;
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.Util;

namespace UBVS.Model {
    public class OperationsCache : IReadOnlyOperationsCache, IDisposable {
        private bool disposed;

        public OperationsCache(CachedSimulation apilog) {
            ApiLog = apilog;
            VerifyOperations = new List<VerifyOperation>();
            MachineOperations = new List<MachineOperation>();
            MachineOperationFormats = new Dictionary<int, IColumnId[]>();
        }

        ~OperationsCache() {
            Dispose(false);
        }

        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            // From the finalizer (disposing false) the lists and log are left alone, and only the
            // flag is set so later calls return early.
            if (disposing) {
                DisposeHelper.DisposeAll(VerifyOperations);
                DisposeHelper.DisposeAll(MachineOperations);
                ApiLog = null;
            }

            disposed = true;

            GC.Collect();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        IReadOnlyList<VerifyOperation> IReadOnlyOperationsCache.VerifyOperations => VerifyOperations;

        IReadOnlyList<MachineOperation> IReadOnlyOperationsCache.MachineOperations => MachineOperations;

        IReadOnlyDictionary<int, IColumnId[]> IReadOnlyOperationsCache.MachineOperationFormats => MachineOperationFormats;

        public CachedSimulation ApiLog { get; private set; }

        public TransformationMatrixManagedD StockPosition { get; set; }

        public List<VerifyOperation> VerifyOperations { get; private set; }

        public List<MachineOperation> MachineOperations { get; private set; }

        public Dictionary<int, IColumnId[]> MachineOperationFormats { get; private set; }

        public VerifyOperation FindPredecessor(VerifyOperation op) {
            // An op not in the list starts the search at the end, so the last non-empty operation
            // is returned; with counts [3,0,2], asking for the third skips the empty second and
            // returns the first.
            var index = VerifyOperations.Contains(op) ? VerifyOperations.IndexOf(op) : VerifyOperations.Count;
            for (var i = index - 1; i >= 0; i--) {
                if (VerifyOperations[i].Count > 0) {
                    return VerifyOperations[i];
                }
            }

            return null;
        }
    }
}
