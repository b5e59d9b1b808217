// Stand-in for the vendor kernel's (MeldeRix) section plane and stock identity types: plain data.
using System;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>A section plane: normal, shift along it, whether it cuts, and its colour.</summary>
    public class SectionPlaneDefinition
    {
        public SectionPlaneDefinition(Vectorf normal, float shift, bool isActive, DrawingColorWrapper color)
        {
            Normal = normal;
            Shift = shift;
            IsActive = isActive;
            Color = color;
        }

        public Vectorf Normal { get; }
        public float Shift { get; }
        public bool IsActive { get; }
        public DrawingColorWrapper Color { get; }
    }
}

namespace MeldeRix.Simulations
{
    /// <summary>Identifies a stock by its name.</summary>
    [Serializable]
    public struct StockId : IEquatable<StockId>
    {
        public StockId(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool Equals(StockId other) => string.Equals(Name, other.Name);
        public override bool Equals(object obj) => obj is StockId other && Equals(other);
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;
        public override string ToString() => Name;

        public static bool operator ==(StockId a, StockId b) => a.Equals(b);
        public static bool operator !=(StockId a, StockId b) => !a.Equals(b);
    }
}
