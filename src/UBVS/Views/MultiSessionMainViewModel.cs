using UBVS.ViewModels;
using UBVS.WpfUtils;

namespace UBVS.Views
{
    /// <summary>The main window's view model: the main view model of the session it shows.</summary>
    public class MultiSessionMainViewModel : ViewModelBase
    {
        private MainViewModel mainViewModel;

        /// <summary>Whether closing the window is reported to the host's event listener.</summary>
        public bool FireClosingToEventListener { get; set; } = true;

        public MainViewModel MainViewModel
        {
            get { return mainViewModel; }
            set
            {
                mainViewModel = value;
                OnPropertyChanged(nameof(MainViewModel));
            }
        }
    }
}
