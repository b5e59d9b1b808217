// Stand-in for the vendor kernel's (MeldeRix) simulation state types: plain data, real behaviour.
using System;

namespace MeldeRix
{
    /// <summary>
    /// What a simulation step ran into, and (in EnrichedSimulationConditions) what to check for:
    /// a warning has the bit its check has in WelrivikSimStreamParameterAdapter's mask.
    /// None and NoConditions, InCollision and WarnCollision are the same value.
    /// </summary>
    [Flags]
    public enum SimulationConditions : long
    {
        None = 0,
        NoConditions = None,
        WarnOperationChange = 0x1,
        WarnToolChange = 0x2,
        WarnCollision = 0x4,
        InCollision = WarnCollision,
        WarnProximity = 0x8,
        WarnAxisOverrun = 0x10,
        WarnXChange = 0x20,
        WarnYChange = 0x40,
        WarnZChange = 0x80,
        WarnXEquals = 0x100,
        WarnYEquals = 0x200,
        WarnToolInspection = 0x4000,
        WarnToolAxisOrientationChange = 0x80000,
        WarnMoveBreakpoint = 0x100000,
        InAir = 1L << 21,
        InMaterial = 1L << 22,
        DebugInterrupt = 1L << 23,
        WarnXEqualsLower = 1L << 24,
        WarnXEqualsUpper = 1L << 25,
        WarnYEqualsLower = 1L << 26,
        WarnYEqualsUpper = 1L << 27,
        WarnXExceed = 1L << 28,
        WarnYExceed = 1L << 29,
        WarnZExceed = 1L << 30,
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
