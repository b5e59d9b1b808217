using System;
using System.Runtime.CompilerServices;
using MeldeRix;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.ViewModels.Dialogs;
using UBVS.WpfUtils;
using UbvsResources;
using VELDEREL.Model;

namespace UBVS.ViewModels
{
    /// <summary>
    /// Is the base class for all "Options" dialog viewmodels. This class handles the change tracker
    /// and possible errors when changing values, along with restoring those values if requested by the
    /// user.
    /// </summary>
    public abstract class SettingsViewModelBase : DialogViewModelBase
    {
        /// <summary>
        /// Guards against a second Dispose detaching the handler twice; a repeat call still reaches
        /// the base class.
        /// </summary>
        private bool disposed;
        protected readonly DataProvider dataProvider;
        protected readonly SimulationSettings settings;
        protected readonly SimulationSettingsProvider settingsProvider;
        protected readonly ObjectChangeTracker versionizedSettings;
        protected bool settingsTrackerError;

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                base.Dispose(disposing);
                return;
            }
            if (disposing)
            {
                // The provider outlives this dialog, so without detaching it would keep this
                // viewmodel alive and keep calling UpdateAllProperties on it after close.
                settingsProvider.SimulationSettingsChanged -= settingsProvider_SimulationSettingsChanged;
            }
            disposed = true;
            base.Dispose(disposing);
        }

        public SettingsViewModelBase(IMainViewModel mainViewModel, DataProvider dataProvider)
          : base(mainViewModel)
        {
            this.dataProvider = dataProvider;
            settingsProvider = dataProvider.Settings;
            settings = settingsProvider.Instance;
            // The tracker wraps the shared settings instance, so Restore rolls back exactly the
            // object other parts of the program read.
            versionizedSettings = new ObjectChangeTracker(settings);
            // Subscribed after the tracker exists so a refresh triggered by the event never sees a
            // half-built viewmodel.
            settingsProvider.SimulationSettingsChanged += settingsProvider_SimulationSettingsChanged;
        }

        protected UbvsCustomSettings CustomSettings => SettingsUtil.GetCustomSettings(settings);

        /// <summary>
        /// Signal the attached event listener about changes.
        /// </summary>
        /// <param name="eventName"></param>
        protected void SignalEventToListener(string eventName)
        {
            MainViewModel.EventListener.SignalEvent("UBVS:Options", eventName);
        }

        private void settingsProvider_SimulationSettingsChanged(object sender, EventArgs e)
        {
            // Only the program's own event args with UpdateAllProperties set cause a full refresh;
            // plain EventArgs and other subclasses are ignored.
            if (!(e is UbvsSimulationSettingsChangedEventArgs settingsChangedEventArgs) || !settingsChangedEventArgs.UpdateAllProperties)
                return;
            UpdateAllProperties();
        }

        /// <summary>
        /// Sets the tracker error so that it won't flip for random values and calls <see cref="M:UBVS.ViewModels.Dialogs.DialogViewModelBase.RequestClose" />.
        /// </summary>
        public override void RequestClose()
        {
            // Cleared before closing so a focus change raised during close starts from a clean
            // state rather than re-entering the error path.
            settingsTrackerError = false;
            base.RequestClose();
        }

        /// <summary>
        /// If the tracker error is true, the dialog window releases everything and closes
        /// Else, the change tracker stops
        /// </summary>
        public override void LostFocus()
        {
            // Tracking pauses while the dialog is unfocused, so edits made elsewhere are not
            // recorded as this dialog's changes. If the tracker already failed or StopTracking
            // fails, the dialog closes instead.
            if (!settingsTrackerError && ExecuteAction(() => versionizedSettings.StopTracking()))
                return;
            settingsTrackerError = true;
            RequestClose();
        }

        /// <summary>
        /// If the tracker error is true, the dialog window releases everything and closes
        /// Else, the change tracker starts
        /// </summary>
        public override void GotFocus()
        {
            // Tracking resumes on focus; a previous failure or a failing StartTracking closes the
            // dialog instead of editing untracked values.
            if (!settingsTrackerError && ExecuteAction(() => versionizedSettings.StartTracking()))
                return;
            settingsTrackerError = true;
            RequestClose();
        }
    }
}
