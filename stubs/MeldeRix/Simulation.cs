// Stand-in for the vendor kernel's (MeldeRix) simulation state types: plain data, real behaviour.
using System;

namespace MeldeRix
{
    /// <summary>What a simulation step ran into; None and NoConditions are the same value.</summary>
    [Flags]
    public enum SimulationConditions : long
    {
        None = 0,
        NoConditions = None,
        InAir = 1L << 0,
        InMaterial = 1L << 1,
        InCollision = 1L << 2,
        DebugInterrupt = 1L << 3,
        WarnOperationChange = 1L << 4,
        WarnToolChange = 1L << 5,
        WarnCollision = 1L << 6,
        WarnProximity = 1L << 7,
        WarnAxisOverrun = 1L << 8,
        WarnToolAxisOrientationChange = 1L << 9,
        WarnToolInspection = 1L << 10,
        WarnMoveBreakpoint = 1L << 11,
        WarnXChange = 1L << 12,
        WarnYChange = 1L << 13,
        WarnZChange = 1L << 14,
        WarnXEquals = 1L << 15,
        WarnYEquals = 1L << 16,
        WarnXEqualsLower = 1L << 17,
        WarnXEqualsUpper = 1L << 18,
        WarnYEqualsLower = 1L << 19,
        WarnYEqualsUpper = 1L << 20,
        WarnXExceed = 1L << 21,
        WarnYExceed = 1L << 22,
        WarnZExceed = 1L << 23,
    }

    /// <summary>Length unit; each unit has several spellings for the same value.</summary>
    public enum Unit
    {
        Millimeter,
        Millimeters = Millimeter,
        Mm = Millimeter,
        Inch,
        Inches = Inch,
    }
}
