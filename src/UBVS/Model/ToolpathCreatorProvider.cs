using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
/// <summary>
/// ToolpathCreatorProvider provides all toolpath creators needed for UBVS
/// </summary>
namespace UBVS.Model
{
    /// <summary>
    /// Provide Verify Operation Toolpath Creator, Machine Operation Toolpath Creator and IOF Machine
    /// Operation Toolpath Creator
    /// Caution: This provider is not thread safe, it is intended to run in one thread
    /// </summary>
    public class ToolpathCreatorProvider : IToolpathCreatorProvider,IDisposable
    {
        /// <summary>
        /// _verifyTPCreator
        /// </summary>
        private VerifyOperationToolpathCreator verifyTPCreator;

        /// <summary>
        /// _verifyWireTPCreator
        /// </summary>
        private VerifyOperationToolpathCreator verifyWireTPCreator;

        /// <summary>
        /// A dictionary for machine operation toolpath creators by Tool & Stock
        /// </summary>
        private readonly Dictionary<ToolStockPair, MachineOperationToolpathCreator> machineTPCreators;

        /// <summary>
        /// A dictionary for machine operation toolpath creators by Arm Or Turret Stock Pair
        /// </summary>
        private readonly Dictionary<ArmOrTurretStockPair, MachineOperationToolpathCreator> iofTPCreators;

        /// <summary>
        /// Console data provider
        /// </summary>
        private readonly DataProvider dataProvider;
        private bool disposed;

        /// <summary>
        /// dataProvider is not touched here, only later when the first creator is built.
        /// </summary>
        public ToolpathCreatorProvider(DataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
            machineTPCreators = new Dictionary<ToolStockPair, MachineOperationToolpathCreator>();
            iofTPCreators = new Dictionary<ArmOrTurretStockPair, MachineOperationToolpathCreator>();
        }

        ~ToolpathCreatorProvider()
        { Dispose(false); }

        protected void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first, and the flag is set on both the
            // finalizer and explicit paths.
            if (disposed) return;
            // Managed creators are released only on an explicit Dispose; the finalizer path skips
            // them because they may already have been finalized themselves.
            if (disposing)
            {
                foreach (var tpCreator in machineTPCreators.Values)
                {
                    tpCreator.Dispose();
                }
                foreach (var tpCreator in iofTPCreators.Values)
                {
                    tpCreator.Dispose();
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true); // as a service to those who might inherit from us
            GC.SuppressFinalize(this);    // to prevent finalization if already disposed
        }

        /// <summary>
        /// Verify tool path creator
        /// </summary>
        /// <returns>The <see cref="IToolpathCreator"/>.</returns>
        public IToolpathCreator GetVerifyTPCreator()
        {
            if (verifyTPCreator == null)
            {
                // The arc tolerance is read only on first use, so later changes to the settings do
                // not reach the cached creator.
                verifyTPCreator = new VerifyOperationToolpathCreator(dataProvider.VerifyOperations, false, dataProvider.Settings.Instance.Tolerances.ArcInterpolationTolerance);
            }
            return verifyTPCreator;
        }

        /// <summary>
        /// Verify wire tool path creator
        /// </summary>
        /// <returns>The <see cref="IToolpathCreator"/>.</returns>
        public IToolpathCreator GetVerifyWireTPCreator()
        {
            if (verifyWireTPCreator == null)
            {
                // The true flag makes this the wire variant; it is cached separately from the
                // non-wire creator over the same operations.
                verifyWireTPCreator = new VerifyOperationToolpathCreator(dataProvider.VerifyOperations, true, dataProvider.Settings.Instance.Tolerances.ArcInterpolationTolerance);
            }
            return verifyWireTPCreator;
        }

        /// <summary>
        /// Gets machine tool path creator
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The <see cref="IToolpathCreator"/>.</returns>
        public IToolpathCreator GetMachineTPCreator(ToolStockPair key)
        {
            // Creators are cached per key, so the same tool and stock pair always returns the same
            // instance and depends on ToolStockPair equality.
            if (!machineTPCreators.ContainsKey(key))
            {
                // This provider disposes every cached machine creator when it is disposed, so the
                // provider owns them.
                machineTPCreators[key] = new MachineOperationToolpathCreator(
                                                                             dataProvider.MachineOperations,
                                                                             dataProvider.MachineTree,
                                                                             key.StockId,
                                                                             key.StockName,
                                                                             key.ToolId,
                                                                             ExceptionHandler.GlobalInstance,
                                                                             false);
            }
            return machineTPCreators[key];
        }
        /// <summary>
        /// Gets the machine tool path creator for arm or turret and stock
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The <see cref="IToolpathCreator"/>.</returns>
        public IToolpathCreator GetIOFTPCreator(ArmOrTurretStockPair key)
        {
            // Keyed by arm or turret and stock; equal keys share one creator for the provider's
            // lifetime.
            if (!iofTPCreators.ContainsKey(key))
            {
                // These creators read IOFData operations rather than the machine operations, and
                // they are disposed with the provider.
                iofTPCreators[key] = new MachineOperationToolpathCreator(
                                                                         dataProvider.IOFData.Operations,
                                                                         dataProvider.MachineTree,
                                                                         key.Stock,
                                                                         key.Stream,
                                                                         ExceptionHandler.GlobalInstance,
                                                                         false);
            }
            return iofTPCreators[key];
        }
    }
}
