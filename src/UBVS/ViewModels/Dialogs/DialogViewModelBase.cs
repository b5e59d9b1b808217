using System;
using UBVS.ViewModels.Interfaces;

namespace UBVS.ViewModels.Dialogs
{
    /// <summary>
    /// Base for dialogs: derived classes react to focus changes, and closing is signalled through
    /// the event.
    /// </summary>
    public abstract class DialogViewModelBase : ChildViewModelBase, IDialogViewModel
    {
        public abstract void GotFocus();

        public abstract void LostFocus();

        public IWindowService WindowService { get; set; }

        /// <summary>
        /// The main view model is passed on to the child base.
        /// </summary>
        public DialogViewModelBase(IMainViewModel mainViewModel) : base(mainViewModel)
        {
            
        }

        /// <summary>
        /// Event triggered when the dialog is closing.  
        /// </summary>
        public event EventHandler DialogClosing;

        /// <summary>
        /// Requests this instance of a view model to close itself.
        /// </summary>
        public virtual void RequestClose()
        {
            // Allow the view model to close itself.  Since the close should be prompted
            // by a user clicking the close button on the window, this is the view model
            // saying "Yes, let's close it."
            DialogClosing?.Invoke(this, new EventArgs());
        }
    }
}
