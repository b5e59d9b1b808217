/*
 * Bundles a simulation, its player and a parameter adapter into one model, and exposes the
 * simulation-type flags and settings from the data provider. Two string collections hold overlay
 * text: the permanent one is seeded once for machine simulations, and the other follows the
 * notifier's info text. Setting the selection mode forwards it to a verification simulation's
 * verifier, then raises SelectionModeChanged. Disposal unsubscribes from the notifier and disposes
 * the player and the simulation.
 */
namespace UBVS.Model {
	using MeldeRix;
	using MeldeRix.Simulations;
	using MeldeRix.SimulationSettings;
	using MeldeRix.Util;
	using UBVS.WpfUtils.Collections;
	using System;

	public class UbvsDataModel : IUbvsDataModel, IDisposable {

		public UbvsDataModel(SimulationPlayer player, Simulation simulation, ISimStreamParameterAdapter paramAdapter) {
			this.DataProvider = player.Simulation.SimulationData;

			this.simulation = simulation;
			this.player = player;

			this.paramAdapter = paramAdapter;

			this.overlay = new UniqueObservableCollection<string>();
			this.overlayPermanent = new UniqueObservableCollection<string>();
			if (this.simulation is MachineSimulation) {
				var overlayString = paramAdapter.GetMachineSimulationOverlayPermanent();
				if (overlayString is not null) {
					this.overlayPermanent.Add(overlayString);
				}
			}

			// Calling the handler once right after subscribing puts any info text that already
			// exists into overlay.
			DataProvider.NotifierInfo.CompleteInfoChanged += NotifierInfo_CompleteInfoChanged;
			this.NotifierInfo_CompleteInfoChanged(null, EventArgs.Empty);
		}

		~UbvsDataModel() {
			this.Dispose(false);
		}

		public DataProvider DataProvider { get; private set; }

		public UniqueObservableCollection<string> overlay { get; private set; }
		public UniqueObservableCollection<string> overlayPermanent { get; private set; }

		private WelrivikUbvsSelectionMode _SelectionMode;
		public event EventHandler SelectionModeChanged;

		public Simulation simulation { get; private set; }
		ISimulation IUbvsDataModel.simulation => this.simulation;
		public SimulationPlayer player { get; private set; }
		ISimulationPlayer IUbvsDataModel.player => this.player;

		public ISimStreamParameterAdapter paramAdapter { get; private set; }

		public WelrivikUbvsSelectionMode SelectionMode {
			get => this._SelectionMode;
			set {
				// An unchanged value returns here, so the verifier is not updated and no event
				// fires.
				if (this._SelectionMode == value) {
					return;
				}
				this._SelectionMode = value;
				if (this.simulation is VerificationSimulation) {
					((VerificationSimulation)this.simulation).Verifier.SelectionMode = ManagedConverters.Convert(this.SelectionMode);
				}
				this.SelectionModeChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool IsBackplot => this.simulation.SimType == SimulationType.Backplot;
		public bool IsVerify => this.simulation.SimType == SimulationType.Verify;
		public bool IsMachineSimulation => this.simulation.SimType == SimulationType.MachineSimulation;
		public bool IsJogMachine => this.simulation.SimType == SimulationType.JogMachine;

		public bool IOFFlavour => this.DataProvider.IOFFlavour;
		public bool ExternalPost => this.DataProvider.ExternalPost;

		public WelrivikUbvsSelectionMode DefaultSelectionMode => WelrivikUbvsSelectionMode.ATT_EXCLUDE_ONE_AXIS;

		public SimulationSettings SimulationSettings => this.DataProvider.Settings.Instance;

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The finalizer path only logs, because the managed objects it would release may already
		/// be finalized.
		/// </summary>
		private void Dispose(bool disposing) {
			if (disposing) {
				this.DataProvider.NotifierInfo.CompleteInfoChanged -= NotifierInfo_CompleteInfoChanged;

				this.player.Dispose();
				this.simulation.Dispose();
			} else {
				DebugWin.WriteLine(this.GetType().Name + " was not disposed properly");
			}
		}

		/// <summary>
		/// Holds the notifier text currently in overlay, so the next change removes exactly that
		/// entry.
		/// </summary>
		string notifierStringLabel = null;

		private void NotifierInfo_CompleteInfoChanged(object sender, EventArgs e) {
			var s = this.simulation.SimulationData.NotifierInfo.CompleteInfo;

			// The old entry is removed before the new one is added. For example, "A" followed by
			// "" removes "A" and adds nothing, so null or empty text leaves no notifier entry.
			if (this.notifierStringLabel is not null) {
				this.overlay.Remove(this.notifierStringLabel);
				this.notifierStringLabel = null;
			}
			if (!string.IsNullOrEmpty(s)) {
				this.notifierStringLabel = s;
				this.overlay.Add(this.notifierStringLabel);
			}
		}
	}
}
