/*
 * Accumulates a text log of simulation steps and exceptions in a KeyValueTextWriter. LogStep picks
 * a move-info creator from the operation list's runtime type, with verification lists also given
 * the DataProvider, then writes its key/value pairs followed by a separator. GetLog returns the
 * text so far, and Dispose releases the writer.
 */
using System;
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.Util;
using UBVS.Model.ATF;

namespace VELDEREL.Model.ATF
{
	public class AtfSimLogger : IDisposable
	{
		private bool disposed = false;

		private readonly KeyValueTextWriter writer;

		private readonly DataProvider dataProvider;

		private readonly IOperationList<IOperation<IMove>, IMove> operations;

		public AtfSimLogger(DataProvider dataProvider, IOperationList<IOperation<IMove>, IMove> operations)
		{
			this.dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
			this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
			this.writer = new KeyValueTextWriter();
		}

		~AtfSimLogger()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// The flag makes repeat calls no-ops; the writer is released only when called from
		/// Dispose, not from the finalizer.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (this.disposed)
			{
				return;
			}

			if (disposing)
			{
				this.writer.Dispose();
			}

			this.disposed = true;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void LogStep(SimulationPosition simulationPosition)
		{
			IEnumerable<(string key, object value)> moveInfo;
			// Verification lists are tested before machine lists; any other list type throws
			// NotImplementedException before anything is written for the step.
			if (this.operations is IOperationList<VerifyOperation, VerifyMove> verifyOperations)
			{
				moveInfo = new VerifyMoveInfoCreator(
						simulationPosition,
						verifyOperations,
						this.dataProvider);
			}
			else if (this.operations is IOperationList<MachineOperation, MachineMove> machineOperations)
			{
				moveInfo = new MachineMoveInfoCreator(
						simulationPosition,
						machineOperations);
			}
			else
			{
				throw new NotImplementedException();
			}

			this.writer.Log(moveInfo);

			this.writer.Log("---------------------------------------------");
		}

		public void LogException(Exception exception)
		{
			this.writer.Log(exception);
		}

		public string GetLog()
		{
			return this.writer.GetLog();
		}
	}
}
