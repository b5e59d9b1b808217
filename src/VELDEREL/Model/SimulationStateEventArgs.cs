using MeldeRix;

namespace VELDEREL.Model
{
    /// <summary>
    /// Contains information about the state of the simulation.
    /// </summary>
    public class SimulationStateEventArgs : SimulationConditionEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SimulationStateEventArgs"/> class.
        /// </summary>
        /// <param name="state">The state of the simulation.</param>
        public SimulationStateEventArgs(SimulationState state) : base(SimulationConditions.None)
        {
            // A state-only event carries no condition, so the base receives
            // SimulationConditions.None.
            State = state;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SimulationStateEventArgs"/> class.
        /// </summary>
        public SimulationStateEventArgs(SimulationConditions condition) : base(condition)
        {
            // A condition-only event reports the simulation as Idle, so handlers reading State on
            // such events always see Idle.
            State = SimulationState.Idle;
        }

        /// <summary>Possible states for the simulation of WelrivikVision.</summary>
        public enum SimulationState
        {
            /// <summary>
            /// The simulation just started.
            /// </summary>
            SimulationStarted,

            /// <summary>
            /// The simulation is busy.
            /// </summary>
            Busy,

            /// <summary>
            /// The simulation is idle.
            /// </summary>
            Idle,
        }

        /// <summary>Gets the state of the simulation.</summary>
        public SimulationState State
        {
            // Get-only, so the state is fixed for the lifetime of the event data and cannot be
            // changed by one handler before another reads it.
            get;
        }
    }
}
