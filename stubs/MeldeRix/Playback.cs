// Stand-in for the vendor kernel's (MeldeRix) simulation position: a move of an operation list
// and how far into it the simulation is, with real behaviour.
using System;
using System.Threading;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// A position in an operation list: the global move index, its operation and move index, and
    /// the interpolation factor (1 = the move is done). Positions order by index, then factor.
    /// </summary>
    public class SimulationPosition : IComparable<SimulationPosition>, IEquatable<SimulationPosition>
    {
        private readonly IOperationList<IOperation<IMove>, IMove> operations;

        private SimulationPosition(IOperationList<IOperation<IMove>, IMove> operations, int index, float interpolationFactor)
        {
            this.operations = operations;
            Index = index;
            InterpolationFactor = interpolationFactor;
            (OperationIndex, MoveIndex) = operations.GetOperationAndMoveIndex(index);
        }

        public int Index { get; }
        internal IOperationList<IOperation<IMove>, IMove> Operations => operations;
        public int OperationIndex { get; }
        public int MoveIndex { get; }
        public float InterpolationFactor { get; }

        public static SimulationPosition FromIndex(IOperationList<IOperation<IMove>, IMove> operations, int index) => new SimulationPosition(operations, index, 1f);

        /// <summary>5.3 is 30% into move 5; 5.0 is move 4 done.</summary>
        public static SimulationPosition FromInterpolatedIndex(IOperationList<IOperation<IMove>, IMove> operations, float interpolatedIndex)
        {
            int index = (int)Math.Ceiling(interpolatedIndex) - 1;
            return new SimulationPosition(operations, index, interpolatedIndex - index);
        }

        public SimulationPosition GoToInterpolationFactor(float interpolationFactor) => new SimulationPosition(operations, Index, interpolationFactor);

        /// <summary>The position at index, if the list has that move.</summary>
        public Optional<SimulationPosition> GoTo(int index, float interpolationFactor = 1f) =>
            index >= 0 && index < operations.NumMoves ? Optional.Some(new SimulationPosition(operations, index, interpolationFactor)) : Optional.None<SimulationPosition>();

        /// <summary>The next move, done; none at the end of the list.</summary>
        public Optional<SimulationPosition> Next() => GoTo(Index + 1);

        /// <summary>The next move, waiting up to timeoutMs for it while the list is still growing.</summary>
        public Optional<SimulationPosition> Next(int timeoutMs)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (Index + 1 >= operations.NumMoves && !operations.IsComplete && DateTime.Now < deadline)
                Thread.Sleep(1);
            return Next();
        }

        public int CompareTo(SimulationPosition other) =>
            Index != other.Index ? Index.CompareTo(other.Index) : InterpolationFactor.CompareTo(other.InterpolationFactor);

        public bool Equals(SimulationPosition other) => other is object && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as SimulationPosition);
        public override int GetHashCode() => Index.GetHashCode() ^ InterpolationFactor.GetHashCode();
        public override string ToString() => string.Format("{0} ({1}/{2}) {3}", Index, OperationIndex, MoveIndex, InterpolationFactor);

        public static bool operator <(SimulationPosition a, SimulationPosition b) => a.CompareTo(b) < 0;
        public static bool operator >(SimulationPosition a, SimulationPosition b) => a.CompareTo(b) > 0;
        public static bool operator <=(SimulationPosition a, SimulationPosition b) => a.CompareTo(b) <= 0;
        public static bool operator >=(SimulationPosition a, SimulationPosition b) => a.CompareTo(b) >= 0;
    }
}
