/*
 * Decides whether a machine move can be interpolated from the move before it and how many
 * interpolation steps it needs. Moves are looked up by operation and move index. On each step
 * count, the machine tree is fetched through the callback so rotary axes can be told from linear
 * ones. Rotary travel is then measured against the angle limit and linear travel against the
 * length limit.
 */
using System;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;

namespace UBVS.Model
{
  public class MachineMoveInterpolation : IMoveInterpolation
  {
    private readonly OperationList<MachineOperation, MachineMove> _operations;
    private readonly Func<MachineTree> _machineTree;

    public MachineMoveInterpolation(OperationList<MachineOperation, MachineMove> operations, Func<MachineTree> machineTree)
    {
      if (machineTree == null)
        throw new ArgumentNullException(nameof(machineTree));
      if (operations == null)
        throw new ArgumentNullException(nameof(operations));
      _machineTree = machineTree;
      _operations = operations;
    }

    public bool CanInterpolate(int operationIndex, int moveIndex)
    {
      // The first move of an operation, or a negative index, has no predecessor to start from.
      if (moveIndex <= 0)
        return false;
      var move = _operations[operationIndex][moveIndex];
      var previousMove = _operations[operationIndex][moveIndex - 1];
      // Both moves must have segments because the step count reads the current move's first
      // segment and the previous move's last segment.
      return
        !move.ClampCommands.Any() &&
        !move.StockTransferCommand.HasValue &&
        move.Segments.Any() &&
        previousMove.Segments.Any();
    }

    public int GetNumInterpolationSteps(int operationIndex, int moveIndex, float maxLength, float maxAngle)
    {
      if (!CanInterpolate(operationIndex, moveIndex))
      {
        throw new InvalidOperationException("Cannot interpolate.");
      }
      var move = _operations[operationIndex][moveIndex];
      var previousMove = _operations[operationIndex][moveIndex - 1];
      float maxLinearDistance = 0;
      float maxRotationDist = 0;
      for (int axisIndex = 0; axisIndex < move.Segments[0].AxisValues.Count; axisIndex++)
      {
        //  some machines remove fixed axes from the move (so: 3-axis machines only return 3 axis values)
        //  but the axes can change direction, so the order cannot be followed.
        //  Because of this we have to search through the axes instead of just assuming they are in
        //  the same order (the fast assumption of the old code..).
        float previousValue;
        // When the axis counts differ, the previous value is matched by axis name. If no name
        // matches, it stays at the current first-segment value, so the jump into this move counts
        // as zero for that axis. If several names match, the last match wins.
        if (previousMove.Segments.Last().AxisValues.Count != move.Segments[0].AxisValues.Count)
        {
          var currentAxis = move.Segments[0].AxisValues[axisIndex];
          previousValue = move.Segments[0].AxisValues[axisIndex].Value;
          //  search for the previous axis value..
          for (int previousAxisIndex = 0; previousAxisIndex < previousMove.Segments.Last().AxisValues.Count; previousAxisIndex++)
          {
            if (currentAxis.Name == previousMove.Segments.Last().AxisValues[previousAxisIndex].Name)
            {
              previousValue = previousMove.Segments.Last().AxisValues[previousAxisIndex].Value;
            }
          }
        }
        else
          previousValue = previousMove.Segments.Last().AxisValues[axisIndex].Value;

        // Sums the absolute change over every segment, starting from the previous move's end; e.g.
        // previous 0 and segment values 5 then 2 give 5 + 3 = 8.
        float moveDist = 0;
        foreach (var segment in move.Segments)
        {
          float newValue = segment.AxisValues[axisIndex].Value;
          moveDist += Math.Abs(newValue - previousValue);
          previousValue = newValue;
        }
        // An id that is not found, or any node that is not a RotationAxisNode, falls into the
        // linear branch.
        var moveNode = _machineTree().Root.FindChildWithId(move.Segments[0].AxisValues[axisIndex].Name);
        if (moveNode is RotationAxisNode)
          maxRotationDist = Math.Max(maxRotationDist, moveDist);
        else
          maxLinearDistance = Math.Max(maxLinearDistance, moveDist);
      }

      // Whichever limit gives more steps wins; e.g. linear 10 with maxLength 3 gives 3.33, rotary
      // 20 with maxAngle 5 gives 4, so the result is 4. With no travel at all, the result is 0.
      return (int)Math.Ceiling(Math.Max(maxLinearDistance / maxLength, maxRotationDist / maxAngle));
    }
  }
}
