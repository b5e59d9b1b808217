// Stand-in for the vendor kernel's (MeldeRix) report items: plain data.
using System;

namespace MeldeRix
{
    /// <summary>The part of a machine or tool taking part in a collision. Cutter and Flute name the same part.</summary>
    public enum MachinePart
    {
        Tool,
        Holder,
        Arbor,
        Shaft,
        Flute,
        Cutter = Flute,
        Stock,
        Fixture,
        TailStock,
        Machine,
        Workpiece,
    }

    public enum AxisLimitType
    {
        Lower,
        Upper,
    }

    /// <summary>Something the simulation reports at a position; items order by kind, then by their text.</summary>
    public abstract class ReportItem : IComparable<ReportItem>
    {
        public virtual string ToDebugString() => ToString();

        public int CompareTo(ReportItem other)
        {
            if (other == null)
                return 1;
            int result = string.CompareOrdinal(GetType().Name, other.GetType().Name);
            return result != 0 ? result : string.CompareOrdinal(ToDebugString(), other.ToDebugString());
        }
    }

    public class CollisionReportItem : ReportItem
    {
        public CollisionReportItem(MachinePart part1, MachinePart part2)
        {
            CollisionPair = Tuple.Create(part1, part2);
        }

        public Tuple<MachinePart, MachinePart> CollisionPair { get; }

        public override string ToDebugString() => string.Format("Collision {0} {1}", CollisionPair.Item1, CollisionPair.Item2);
    }

    public class ProximityAlertReportItem : ReportItem
    {
        public ProximityAlertReportItem(MachinePart part1, MachinePart part2, double safetyDistance)
        {
            CollisionPair = Tuple.Create(part1, part2);
            SafetyDistance = safetyDistance;
        }

        public Tuple<MachinePart, MachinePart> CollisionPair { get; }
        public double SafetyDistance { get; }

        public override string ToDebugString() => string.Format("Proximity {0} {1} {2}", CollisionPair.Item1, CollisionPair.Item2, SafetyDistance);
    }

    public class ToolOrientationReportItem : ReportItem
    {
        public ToolOrientationReportItem(string toolName, string spindleName)
        {
            ToolName = toolName;
            SpindleName = spindleName;
        }

        public string ToolName { get; }
        public string SpindleName { get; }

        public override string ToDebugString() => string.Format("ToolOrientation {0} {1}", ToolName, SpindleName);
    }

    public class AxisOverrunReportItem : ReportItem
    {
        public AxisOverrunReportItem(string axisName, AxisLimitType axisLimitType)
        {
            AxisName = axisName;
            AxisLimitType = axisLimitType;
        }

        public string AxisName { get; }
        public AxisLimitType AxisLimitType { get; }

        public override string ToDebugString() => string.Format("AxisOverrun {0} {1}", AxisName, AxisLimitType);
    }
}
