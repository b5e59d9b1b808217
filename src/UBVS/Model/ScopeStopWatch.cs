using System;
using MeldeRix;

namespace UBVS.Model {
    /// <summary>
    /// Utility class for capturing scoped, nested debug information.
    /// Will start the summary when the instance is created, and stop it
    /// when the instance exits. Use with a using statement to get proper scope.
    /// </summary>
    class ScopeStopWatch : IDisposable {
        private readonly ScopeStopWatchSummary summary;

        private bool disposed;

        /// <summary>
        /// Creates a new scope stopwatch given the specified summary.
        /// </summary>
        public ScopeStopWatch(ScopeStopWatchSummary summary) {
            this.summary = summary;
            // The scope opens on construction, so create the instance at the start of the timed
            // block.
            summary.StartScope();
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~ScopeStopWatch() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            // The scope stops only through Dispose, and a finalizer run leaves it open. The
            // disposed flag keeps it from stopping twice.
            if (disposing) {
                summary.StopScope();
            }

            disposed = true;
        }
    }
}
