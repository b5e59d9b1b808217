using System;
using System.Windows.Input;
using UBVS.ViewModels;
using UBVS.ViewModels.Dialogs;
using UBVS.WpfUtils;

namespace UBVS.Views.Dialogs
{
    /// <summary>
    /// A window that shows a block of debug text under a title, with a command to close it.
    /// </summary>
    public class DebugInfoWindowViewModel : DialogViewModelBase
    {
        private DelegateCommand closeCommand;

        public DebugInfoWindowViewModel(IMainViewModel mainViewModel, string title, string text)
            : base(mainViewModel)
        {
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Text = text ?? string.Empty;
        }

        public string Title { get; }

        public string Text { get; }

        public ICommand CloseCommand
        {
            get { return closeCommand ?? (closeCommand = new DelegateCommand(parameter => RequestClose())); }
        }

        public override void GotFocus()
        {
        }

        public override void LostFocus()
        {
        }
    }
}
