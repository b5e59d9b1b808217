/*
 * Exposes the stock-compare settings and commands to a view by forwarding each member to the main
 * view model's parameter or simulation view model, so it keeps no settings of its own.
 * StockToLeave is the only writable property, and its setter writes straight through to the
 * parameter view model. The constructor subscribes to the parameter view model's PropertyChanged
 * and re-raises the notifications for the forwarded settings, so bindings on this class refresh
 * when the source changes. Dispose removes that subscription.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using MeldeRix.Streaming.Model;
using UbvsResources;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A view model of the simulation stock compare functionality. 
    /// </summary>
    public class StockCompareViewModel : ChildViewModelBase
    {
        #region Fields
        /// <summary>
        /// Guards Dispose so the handler is detached and the flag set only once, even if Dispose is
        /// called repeatedly; base.Dispose still runs on every call.
        /// </summary>
        private bool disposed = false;    // To detect redundant calls
        #endregion

        #region Public properties

        public float StockToLeave
        {
            get { return MainViewModel.ParameterViewModel.StockToLeave; }
            set { MainViewModel.ParameterViewModel.StockToLeave = value; }
        }

        public bool? StockVisibility
        {
            get { return MainViewModel.ParameterViewModel.StockVisibility; }
        }

        public bool? StlCompareVisibility
        {
            get { return MainViewModel.ParameterViewModel.StlCompareVisibility; }
        }

        public System.Collections.ObjectModel.ObservableCollection<StockCompareComboBoxItem> StockCompareComboBoxSource
        {
            get { return MainViewModel.ParameterViewModel.StockCompareComboBoxSource; }
        }

        public StockCompareComboBoxItem StockCompareComboBoxSelectedItem
        {
            get { return MainViewModel.ParameterViewModel.StockCompareComboBoxSelectedItem; }
        }

        public System.Collections.ObjectModel.ObservableCollection<StockCompareGrid> StockCompareColors
        {
            get { return MainViewModel.ParameterViewModel.StockCompareColors; }
        }

        public ICommand RefreshCommand
        {
            get { return this.MainViewModel.SimulationViewModel.RefreshCommand; }
        }

        public ICommand DisableStockCompareCommand
        {
            get { return this.MainViewModel.SimulationViewModel.DisableStockCompareCommand; }
        }

        public ICommand ToggleStockVisibilityCommand
        {
            get { return MainViewModel.ParameterViewModel.ToggleStockVisibilityCommand; }
        }

        public ICommand ToggleStlCompareVisibilityCommand
        {
            get { return MainViewModel.ParameterViewModel.ToggleStlCompareVisibilityCommand; }
        }

        public ICommand ShowStockCompareOptionsCommand
        {
            // The cast needs the injected IMainViewModel to be the concrete MainViewModel; any
            // other implementation makes this getter throw InvalidCastException.
            get { return ((MainViewModel)this.MainViewModel).ShowStockCompareOptionsCommand; }
        }
        #endregion

        #region Ctor
        /// <summary>
        /// Initializes a new instance of <see cref="StockCompareViewModel"/> with given parameters.
        /// </summary>
        public StockCompareViewModel(IMainViewModel mainViewModel)
            : base(mainViewModel)
        {
            // Without this subscription, bindings to the forwarded properties would keep stale
            // values, because their getters only read from the parameter view model.
            this.MainViewModel.ParameterViewModel.PropertyChanged += new PropertyChangedEventHandler(ParameterViewModel_PropertyChanged);
        }

        #endregion

        #region Handlers
        void ParameterViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these six names are relayed, and other parameter changes are ignored; a newly
            // forwarded property needs its name added here to raise notifications.
            if (e.PropertyName == "StockToLeave" || e.PropertyName == "StockVisibility" || e.PropertyName == "StlCompareVisibility" || e.PropertyName == "StockCompareComboBoxSource" || e.PropertyName == "StockCompareComboBoxSelectedItem" || e.PropertyName == "StockCompareColors")
            {
                // Re-raising under the incoming name works because each forwarded property has the
                // same name as its source property.
                this.OnPropertyChanged(e.PropertyName);
            }
        }
        #endregion Handlers

        #region IDisposable Support

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // A new delegate instance still removes the constructor's subscription,
                    // because delegates compare equal by target and method; afterwards the
                    // parameter view model no longer references this instance.
                    this.MainViewModel.ParameterViewModel.PropertyChanged -= new PropertyChangedEventHandler(ParameterViewModel_PropertyChanged);
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }
        
        #endregion
    }
}
