/*
 * Totals how far and how long a machining program moves in rapid and in feed. The walker visits
 * each move of each machine operation. For every configured toolpath stream, Walk measures the
 * polyline between the previous and the current move. It books that length as rapid or feed,
 * depending on whether the move lists the stream as rapid. Start hands the stream list to the
 * settings, and Complete derives the totals once all moves are booked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;
using VELDEREL.Model;

namespace UBVS.Model {
  public class MachineOperationToolpathInfo : TypedAsyncOperationWalker<MachineOperation, MachineMove, MachineOperationToolpathInfo.MySettings, MachineOperationToolpathInfo.Walk, IToolpathInfo> {
    public class MySettings : OperationWalkerSettings<MachineOperation, MachineMove> {
      public MySettings(IOperationList<MachineOperation, MachineMove> operationList, IExceptionHandler exceptionHandler) : base(operationList, exceptionHandler, 1) { }

      /// <summary>
      /// Pairs of stream index and line creator; the index is matched against
      /// MachineMove.RapidStreams to classify each measured length.
      /// </summary>
      public IEnumerable<Tuple<int, IToolpathLineCreator>> TpLineCreators { get; set; }
    }


    public class Walk : ToolpathInfoBase<MachineOperation, MachineMove> {

      public Walk(MySettings settings) : base(settings) { }

      protected MySettings Settings { get { return (MySettings)base.Settings; } }

      public override async Task ProcessMoveAsync(MachineOperation operation, int opIdx, MachineMove move, int moveIdx, CancellationToken token) {
        // Move 0 of a complete operation is skipped; in other operations move 0 is processed and
        // asks for polylines starting at index -1.
        if (operation.IsComplete && moveIdx == 0) {
          return;
        }
        bool hasRapidTurret = false;
        bool hasFeedTurret = false;
        foreach (var tpLineCreator in Settings.TpLineCreators.ToArray()) {
          var length = 0.0f;
          foreach (var polyline in await tpLineCreator.Item2.GetPolylinesAsync(opIdx, moveIdx - 1, moveIdx, false, token)) {
            if (polyline.HasValue) {
              Vectorf last = null;
              foreach (var point in polyline.Value) {
                if (last != null) {
                  // Sums ~(point - last) over consecutive points of every polyline that has a
                  // value; empty polylines contribute nothing.
                  length += ~(point - last);
                }
                last = point;
              }
            }
          }
          // Streams not listed as rapid count as feed, so every measured length lands in exactly
          // one of the two length totals.
          if (move.RapidStreams.Contains(tpLineCreator.Item1)) {
            RapidLength += length;
            if (length > 0) {
              hasRapidTurret = true;
            }
          } else {
            FeedLength += length;
            if (length > 0) {
              hasFeedTurret = true;
            }
          }
        }

        var duration = move.Segments.Aggregate(default(TimeSpan), (d, m) => d + m.Duration);
        // The duration is added once per kind that saw positive length, so a move with both rapid
        // and feed motion adds it to both times.
        if (hasRapidTurret) {
          RapidTime += duration;
        }
        if (hasFeedTurret) {
          FeedTime += duration;
        }
      }


      public override void Complete() {
        TotalLength = FeedLength + RapidLength;
        TotalTime = FeedTime + RapidTime;
        base.Complete();
      }
    }

    public MachineOperationToolpathInfo(MySettings settings) : base(settings) { }

    protected override Walk CreateTypedWalk(MySettings settings) {
      return new Walk(settings);
    }

    public void Start(IEnumerable<Tuple<int, IToolpathLineCreator>> tpLineCreators) {
      base.Start(x => x.TpLineCreators = tpLineCreators);
    }
  }
}
