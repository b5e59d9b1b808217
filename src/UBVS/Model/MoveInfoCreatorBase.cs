/*
 * Presents a simulation position and its move as named values. Each enumeration calls the
 * subclass's GetKeyValuePairs anew. The properties derive one-based numbers, a fractional position
 * and flag tests for subclasses to list.
 */
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using System;
using System.Collections;
using System.Collections.Generic;

namespace UBVS.Model
{
    public abstract class MoveInfoCreatorBase : IEnumerable<(string, object)>
    {
        private readonly SimulationPosition simulationPosition;

        private readonly Move move;

        protected abstract IEnumerable<(string, object)> GetKeyValuePairs();

        protected MoveInfoCreatorBase(SimulationPosition simulationPosition, Move move)
        {
            this.simulationPosition = simulationPosition;
            this.move = move;
        }

        public IEnumerator<(string, object)> GetEnumerator()
        {
            return GetKeyValuePairs().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetKeyValuePairs().GetEnumerator();
        }

        /// <summary>
        /// Index plus the interpolation factor: index 7 at factor 0.25 gives 7.25. MoveId computes
        /// the same value.
        /// </summary>
        public float Move => simulationPosition.Index + simulationPosition.InterpolationFactor;

        public float InterpolationFactor => 0;

        /// <summary>
        /// Factor 1 marks a completed move, so any other factor is a partial position.
        /// </summary>
        public bool IsInterpolatedPosition => simulationPosition.InterpolationFactor != 1;

        public int MoveIndex => simulationPosition.MoveIndex;

        /// <summary>
        /// One-based counterpart of the zero-based index; StepNumber does the same for StepIndex.
        /// </summary>
        public int OperationNumber => OperationIndex + 1;

        public int OperationIndex => simulationPosition.OperationIndex;

        public float MoveId => simulationPosition.Index + simulationPosition.InterpolationFactor;

        public int StepNumber => StepIndex + 1; 

        public int StepIndex => simulationPosition.Index;

        /// <summary>
        /// A move without info yields the default MoveInfo.
        /// </summary>
        public MoveInfo MoveInfo => move.MoveInfo ?? default;

        public bool ShouldStopForToolInspection => move.Flags.HasFlag(MoveFlags.CallToolInspection);

        /// <summary>
        /// True only when neither the no-collision-check flag nor the no-material-removal flag is
        /// set.
        /// </summary>
        public bool IsCuttingAndCollisionChecking => !move.Flags.HasFlag(MoveFlags.NoCollisionCheck) && !move.Flags.HasFlag(MoveFlags.NoMaterialRemoval);

        public bool IsThreadMove => move.Flags.HasFlag(MoveFlags.IsThreadMove);

        public bool IsArcMove => move.Flags.HasFlag(MoveFlags.CircularMove);

        public bool IsRapidMove => move.Flags.HasFlag(MoveFlags.IsRapidMove);
    }
}
