/*
 * Serves as the base view model for child views that keep a reference to the main view model,
 * which must be non-null and is set once.
 */
using System;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    public class ChildViewModelBase : ViewModelBase
    {
        public ChildViewModelBase(IMainViewModel mainViewModel)
        {
            if (mainViewModel == null)
                throw new ArgumentNullException(nameof(mainViewModel));

            this.MainViewModel = mainViewModel;
        }

        public IMainViewModel MainViewModel
        {
            get;
            private set;
        }
    }
}
