/*
 * Builds a text log through a single KeyValueTextWriter. LogReports dumps report groups, and
 * LogStocks dispatches on the simulation's runtime type to one of three stock loggers. Two of
 * those loggers set gouge and excess thresholds from the stock's precision before fetching each
 * list; all three write the lists through one of two Log overloads. The operation list is read
 * only for verification simulations, to fetch the current move's global transform that positions
 * are written through. GetLog returns the accumulated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.ViewModels;

namespace VELDEREL.Model.ATF
{
	public class AtfCutLogger : IDisposable
	{
		private bool disposed = false;

		private readonly KeyValueTextWriter writer;

		private readonly IOperationList<IOperation<IMove>, IMove> operations;

		public AtfCutLogger(IOperationList<IOperation<IMove>, IMove> operations)
		{
			this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
			this.writer = new KeyValueTextWriter();
		}

		~AtfCutLogger()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// The disposed flag makes repeat calls no-ops; the writer is disposed only on the explicit
		/// Dispose path, never from the finalizer.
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

		public void LogReports(ReportViewModel reportVM)
		{
			this.writer.Log("Report");
			var txt = new StringBuilder();
			foreach (var rig in reportVM.ReportItemGroups)
			{
				// The range text is appended without a newline, so it prefixes the first item's
				// line; a group with no items runs straight into the next group's text.
				txt.Append(rig.RangeText + ":");
				foreach (var item in rig.Items)
				{
					txt.AppendLine(item.ToDebugString());
				}
			}

			this.writer.Log(txt.ToString());
			this.writer.Log("---------------------------------------------");
		}

		public void LogStocks(Simulation simulation)
		{
			// Any simulation type other than these three throws NotImplementedException; the
			// IOFSimulation branch binds to the IOFSimulation overload of LogMachineStocks by its
			// static type.
			if (simulation is VerificationSimulation verifySim)
			{
				LogVerifyStocks(verifySim);
			}
			else if (simulation is MachineSimulation machineSim)
			{
				LogMachineStocks(machineSim);
			}
			else if(simulation is IOFSimulation iOFSimulation)
			{
				LogMachineStocks(iOFSimulation);
			}
			else
			{
				throw new NotImplementedException();
			}
		}

		public string GetLog()
		{
			return this.writer.GetLog();
		}

		private void LogMachineStocks(MachineSimulation simulation)
		{
			foreach (var stock in simulation.Stocks)
			{
				// A stock without a target writes a message only when it is not empty; empty
				// untargeted stocks leave no trace in the log.
				if (stock.Target == null)
				{
					if (!stock.IsEmpty)
					{
						this.writer.Log("No Workpiece defined - no Compare to STL performed for " + stock.Id.ToName());
					}
				}
				else
				{
					var precision = stock.Precision;

					// The gouge threshold is the negated precision and the excess threshold the
					// positive one, e.g. precision 0.01 gives -0.01 and 0.01; each threshold is
					// set before its list is fetched.
					stock.GougeThreshold = -precision;

					foreach (var entry in stock.GetGougeList())
					{
						this.Log(entry.Value, entry.Key, true);
						// The dictionary key is passed as the chunk index for the header, and each
						// entry's reports are disposed right after they are written.
						DisposeHelper.DisposeAll(entry.Value);
					}

					stock.ExcessThreshold = precision;

					foreach (var entry in stock.GetExcessList())
					{
						this.Log(entry.Value, entry.Key, false);
						DisposeHelper.DisposeAll(entry.Value);
					}
				}
			}
		}

		private void LogMachineStocks(IOFSimulation simulation)
		{
			foreach (var stock in simulation.Stocks)
			{
				if (stock.GetTargetMesh() == null)
				{
					if (!stock.IsEmpty)
					{
						this.writer.Log("No Workpiece defined - no Compare to STL performed for " + stock.Id.ToName());
					}
				}
				else
				{
					// Lists come from the stock's node with no thresholds set here, and the node
					// Id labels the header as the chunk index.
					var gougeList = stock.Node.GetGougeList();
					this.Log(gougeList, stock.Node.Id, true);
					DisposeHelper.DisposeAll(gougeList);

					var excessList = stock.Node.GetExcessList();
					this.Log(excessList, stock.Node.Id, false);
					DisposeHelper.DisposeAll(excessList);
				}
			}
		}

		private void LogVerifyStocks(VerificationSimulation simulation)
		{
			foreach (var stock in simulation.StockIds.Select(x => x.ToLatheComponent()))
			{
				var verifier = simulation.Verifier[stock];
				if (!verifier.HasTarget())
				{
					DebugWin.WriteLine("aVerifier.HasTarget() = false");
					this.writer.Log("No Workpiece defined - no Compare to STL performed for " + stock.ToString());
				}
				else
				{
					// The explicit cast throws InvalidCastException if the move at the current
					// position is not a VerifyMove.
					var position = simulation.CurrentPosition;
					var matrix = ((VerifyMove)this.operations[position.OperationIndex][position.MoveIndex]).GetGlobalTransform(stock);

					var precision = verifier.Precision;

					verifier.SetGougeThreshold(-precision);
					var gougeList = verifier.GetGougeList();
					this.Log(gougeList, matrix, true);

					verifier.SetExcessThreshold(precision);
					var excessList = verifier.GetExcessList();
					this.Log(excessList, matrix, false);
				}
			}
		}

		/// <summary>
		/// Writes a header, one line per report with its position transformed by the matrix and six
		/// decimals, then a separator.
		/// </summary>
		private void Log(IEnumerable<GougeReport> gougeList, TransformationMatrixManaged matrix, bool isGouge)
		{
			if (isGouge)
			{
				this.writer.Log("GougeList");
			}
			else
			{
				this.writer.Log("ExcessList");
			}

			foreach (var gouge in gougeList)
			{
				var pos = gouge.Position.Transform(matrix, false);
				this.writer.Log(string.Format(
					"(GougeSize= {0:0.000000}; , Position ={1:0.000000}, {2:0.000000}, {3:0.000000};  Move# ={4}",
					gouge.GougeSize,
					pos.X,
					pos.Y,
					pos.Z,
					gouge.BlockNumber));
			}

			this.writer.Log("---------------------------------------------");
		}

		/// <summary>
		/// Positions are written untransformed, and gouge.SimulationToolId is printed under the
		/// OperationIdx label.
		/// </summary>
		private void Log(IEnumerable<MeldeRix.CNCSim.GougeReport> gougeList, int chunkIdx, bool isGouge)
		{
			if (isGouge)
			{
				this.writer.Log($"GougeList of chunk #{chunkIdx}");
			}
			else
			{
				this.writer.Log($"ExcessList of chunk #{chunkIdx}");
			}

			foreach (var gouge in gougeList)
			{
				var pos = gouge.Position;
				this.writer.Log(string.Format(
					"GougeSize={0:0.000000}; Position={1:0.000000}, {2:0.000000}, {3:0.000000}; OperationIdx={4}",
					gouge.GougeSize,
					pos.X,
					pos.Y,
					pos.Z,
					gouge.SimulationToolId));
			}

			this.writer.Log("---------------------------------------------");
		}
	}
}
