using MeldeRix;
using System;

namespace VELDEREL.Model
{
    /// <summary>
    /// Contains information about a simulation step.
    /// </summary>
    public class SimulationStepEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SimulationStepEventArgs"/> class.
        /// </summary>
        /// <param name="newPosition">The new position of the simulation.</param>
        public SimulationStepEventArgs(SimulationPosition newPosition)
        {
            // The position is stored as given; no check is made here for a null or unchanged
            // position.
            NewPosition = newPosition;
        }

        /// <summary>
        /// Gets the new position of the simulation.
        /// </summary>
        public SimulationPosition NewPosition
        {
            get;
        }
    }
}
