/*
 * Each dialog view model gets a modeless window of its own, kept in a list from Show until the
 * window's Closed event, when it is dropped and the view model disposed. Closing a window goes
 * through the view model: two flags local to Show tell a close the view model asked for from one
 * the window started, and the forceClosing field lets ForceCloseAllWindows skip the view model.
 * Message boxes map their result to a nullable bool, and the file pickers return null when the
 * user cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using UBVS.Controls;
using UBVS.ViewModels.Dialogs;
using UBVS.ViewModels.Interfaces;

namespace UBVS.Views
{
    /// <summary>
    /// Dialogs, message boxes and file pickers, owned by the given window (or none). A dialog view
    /// model is shown in a window of its own that closes when the view model asks for it. Window
    /// types stay inside the methods, so the service can be made where WPF is absent.
    /// </summary>
    public class WindowService : IWindowService
    {
        private readonly DependencyObject ownerWindow;
        private readonly List<DependencyObject> windows = new List<DependencyObject>();
        /// <summary>
        /// True only while ForceCloseAllWindows runs, so the Closing handlers let every window
        /// close without asking its view model.
        /// </summary>
        private bool forceClosing;

        public WindowService(DependencyObject owner)
        {
            ownerWindow = owner;
        }

        private Window owner => (Window)ownerWindow;

        public void ForceCloseAllWindows()
        {
            forceClosing = true;
            // Iterates a copy, because each window's Closed handler removes it from the list
            // during the loop.
            foreach (Window window in windows.ToList())
                window.Close();
            forceClosing = false;
        }

        public void Show(IDialogViewModel viewModel)
        {
            // Set before the window is built, so the view model can open its own dialogs and
            // messages under the same owner.
            viewModel.WindowService = this;
            // The dialog is not in the owner's element tree: its template (DialogTemplates.xaml) is
            // looked up from the owner, which also reaches the application's resources.
            var window = new Window { Owner = owner, Content = viewModel, DataContext = viewModel, SizeToContent = SizeToContent.WidthAndHeight,
                ContentTemplate = owner?.TryFindResource(new DataTemplateKey(viewModel.GetType())) as DataTemplate };
            // The binding's source is the DataContext, so the window title follows the view
            // model's Title.
            window.SetBinding(Window.TitleProperty, "Title");
            // The window's close button goes through the view model's RequestClose, which may keep
            // the dialog open; once it closes, the view model is disposed.
            bool closeRequested = false, asking = false;
            // A DialogClosing raised from outside the Closing handler closes the window; raised
            // during it, only the flag is set, because Closing then lets the pending close go on
            // instead of starting another one.
            viewModel.DialogClosing += (sender, e) =>
            {
                closeRequested = true;
                if (!asking)
                    window.Close();
            };
            window.Closing += (sender, e) =>
            {
                // A close already granted, or a forced one, passes without asking the view model
                // again.
                if (closeRequested || forceClosing)
                    return;
                asking = true;
                viewModel.RequestClose();
                asking = false;
                // The window stays open unless RequestClose raised DialogClosing synchronously.
                e.Cancel = !closeRequested;
            };
            window.Activated += (sender, e) => viewModel.GotFocus();
            window.Deactivated += (sender, e) => viewModel.LostFocus();
            // Closed runs only once the close is final, so a view model kept open is never
            // disposed.
            window.Closed += (sender, e) =>
            {
                windows.Remove(window);
                (viewModel as IDisposable)?.Dispose();
            };
            windows.Add(window);
            window.Show();
        }

        public void ShowWarning(string messageBoxText, string caption, string details = null)
        {
            // Without details this is a plain warning box; with details a DetailsMessageBox is
            // shown under the same owner.
            if (details == null)
                ShowMessageBox(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                DetailsMessageBox.Show(owner, messageBoxText, caption, details, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public bool? ShowConfirmation(string messageBoxText, string caption, MessageBoxButton button)
        {
            // OK and Yes give true, No gives false, and any other result gives null; with
            // YesNoCancel, choosing Cancel returns null.
            switch (ShowMessageBox(messageBoxText, caption, button, MessageBoxImage.Question))
            {
                case MessageBoxResult.OK:
                case MessageBoxResult.Yes:
                    return true;
                case MessageBoxResult.No:
                    return false;
                default:
                    return null;
            }
        }

        public void ShowError(string messageBoxText, string caption)
        {
            ShowMessageBox(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage image) =>
            owner != null ? MessageBox.Show(owner, messageBoxText, caption, button, image) : MessageBox.Show(messageBoxText, caption, button, image);

        public string ShowSaveDialog(string filter = null, string title = null, string filename = null, string initialDirectory = null,
            string defaultExt = null, bool addExtension = false, bool overwritePrompt = true)
        {
            var dialog = new SaveFileDialog { Filter = filter ?? "", Title = title ?? "", FileName = filename ?? "", InitialDirectory = initialDirectory ?? "",
                DefaultExt = defaultExt ?? "", AddExtension = addExtension, OverwritePrompt = overwritePrompt };
            // ShowDialog returns true only when the user confirmed a file, so a cancel returns
            // null instead of a path.
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        public string ShowOpenDialog(string filter = null, string title = null, string filename = null, string initialDirectory = null, string defaultExt = null)
        {
            var dialog = new OpenFileDialog { Filter = filter ?? "", Title = title ?? "", FileName = filename ?? "", InitialDirectory = initialDirectory ?? "", DefaultExt = defaultExt ?? "" };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        public string[] ShowOpenMultiFileDialog(string filter = null, string title = null)
        {
            var dialog = new OpenFileDialog { Filter = filter ?? "", Title = title ?? "", Multiselect = true };
            // FileNames holds every path the user selected.
            return dialog.ShowDialog(owner) == true ? dialog.FileNames : null;
        }
    }
}
