using MeldeRix.SimulationSettings;
using System;

namespace VELDEREL.Model
{

    /// <summary>
    /// Contains information about a default settings set event.
    /// </summary>
    public class SetDefaultSettingsArgs : EventArgs
    {
        /// <summary>
        /// Initializes class instance with specific settings provider
        /// </summary>
        /// <param name="settingsProvider">SimulationSettings
        /// provider</param>
        internal SetDefaultSettingsArgs(SimulationSettingsProvider settingsProvider)
        {
            // The constructor is internal, so only this assembly raises the event; handlers
            // receive the provider as given without copying.
            SettingsProvider = settingsProvider;
        }

        /// <summary>
        /// Gets the simulation settings for the current operation
        /// </summary>
        public SimulationSettingsProvider SettingsProvider
        {
            // Handlers share this one provider instance, so any change one makes to it is seen by
            // later handlers.
            get;
        }
    }
}
