/*
 * Keeps state shared by all sessions: the global settings per GlobalSettingsType, the event
 * listener, the current operations cache and a list of replaced caches. SetNewOperationsCache
 * swaps in a new cache. It can first copy the old cache's operations into the new one, then strips
 * the old cache of whatever the new one covers and keeps the old cache in the invalid list. Caches
 * in that list are disposed only by DisposeInvalidOperationCaches or Dispose.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.Api;
using MeldeRix.SimulationSettings;
using MeldeRix.Util;
using UBVS.Model;

namespace UBVS.App
{
    public class MultiSessionData : IMultiSessionData, IDisposable
    {
        bool disposed;
        public MultiSessionData()
        {
            Settings = new Dictionary<GlobalSettingsType, SimulationSettings>();

            invalidOperationCaches = new List<OperationsCache>();
        }

        ~MultiSessionData()
        {
            Dispose(false);
        }

        /// <summary>
        /// The finalizer passes false and only sets the flag, so caches are disposed only through
        /// an explicit Dispose call.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                DisposeInvalidOperationCaches();

                operationsCache.Match(x => x.Dispose());
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public IDictionary<GlobalSettingsType, SimulationSettings> Settings { get; }
        public IWelrivikUbvsEventListener EventListener
        {
            get
            {
                return eventListener;
            }
            set
            {
                // Assigning the same listener again skips the DebugEngine root path update, and a
                // null listener leaves the last root path in place.
                if (eventListener == value)
                    return;

                eventListener = value;
                if (eventListener is not null)
                    DebugEngine.SetRootPath(eventListener.GetWelrivikUserDirectory());
            }
        }
        IWelrivikUbvsEventListener eventListener;

        Optional<OperationsCache> operationsCache;
        readonly List<OperationsCache> invalidOperationCaches;

        public IOptional<IReadOnlyOperationsCache> OperationsCache
        {
            get
            {
                return operationsCache;
            }
        }

        public void SetNewOperationsCache(Optional<OperationsCache> operationsCache, bool containsAppendedOperations)
        {
            if (disposed) throw new ObjectDisposedException(nameof(MultiSessionData));

            // When there is no current cache, nothing is merged or kept, and the new value simply
            // replaces the empty one.
            this.operationsCache.Match(oldCache =>
            {
                operationsCache.Match(newCache =>
                {
                    // For appended operations, the old operations land after the new ones, and old
                    // formats overwrite new formats that have the same key.
                    if (containsAppendedOperations)
                    {
                        newCache.VerifyOperations.AddRange(oldCache.VerifyOperations);
                        newCache.MachineOperations.AddRange(oldCache.MachineOperations);

                        foreach (var item in oldCache.MachineOperationFormats)
                        {
                            newCache.MachineOperationFormats[item.Key] = item.Value;
                        }
                    }

                    // Drops every old verify operation that the new cache contains or that shares
                    // a tool with any new verify operation. After an append, every old item is in
                    // the new list, so the old list ends up empty.
                    oldCache.VerifyOperations.RemoveAll(x => newCache.VerifyOperations.Contains(x)
                        || x.Tool.HasValue && newCache.VerifyOperations.Any(y => y.Tool.HasValue && y.Tool.Value == x.Tool.Value));

                    // A machine operation's single Tool is compared with every tool in each new
                    // operation's Tools map, not only with one tool per operation.
                    oldCache.MachineOperations.RemoveAll(x => newCache.MachineOperations.Contains(x)
                        || x.Tool.HasValue && newCache.MachineOperations.Any(y => y.Tools.Values.Any(tool => tool.Tool == x.Tool.Value)));
                });

                // The old cache is kept for later disposal even when the new value is empty.
                invalidOperationCaches.Add(oldCache);
            });

            this.operationsCache = operationsCache;
        }

        public void AddInvalidOperationsCache(OperationsCache operationsCache)
        {
            invalidOperationCaches.Add(operationsCache);
        }

        public void DisposeInvalidOperationCaches()
        {
            invalidOperationCaches.DisposeAll();
            // Clearing after disposal stops a later call from disposing the same caches a second
            // time.
            invalidOperationCaches.Clear();
        }
    }
}
