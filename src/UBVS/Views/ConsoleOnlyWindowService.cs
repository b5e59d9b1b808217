/*
 * Implements IWindowService with no user interface. Each message becomes a line of the form
 * "caption: text" on standard error. Every call returns at once, and confirmations and file
 * dialogs return null.
 */
using System;
using System.Windows;
using UBVS.ViewModels.Dialogs;
using UBVS.ViewModels.Interfaces;

namespace UBVS.Views
{
    /// <summary>
    /// Window service of the quiet mode: messages go to the console, no window or dialog is shown,
    /// confirmations are declined and file dialogs return no file.
    /// </summary>
    public class ConsoleOnlyWindowService : IWindowService
    {
        /// <summary>
        /// This service never opens a window, so there is nothing to close.
        /// </summary>
        public void ForceCloseAllWindows()
        {
        }

        /// <summary>
        /// The dialog is dropped without being shown.
        /// </summary>
        public void Show(IDialogViewModel viewModel)
        {
        }

        public void ShowWarning(string messageBoxText, string caption, string details = null)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
            // Details, when given, follow on a line of their own.
            if (details != null)
                Console.Error.WriteLine(details);
        }

        public bool? ShowConfirmation(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
            // Null stands for the declined answer, so callers must read null as no.
            return null;
        }

        public void ShowError(string messageBoxText, string caption)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
        }

        public string ShowSaveDialog(string filter = null, string title = null, string filename = null, string initialDirectory = null,
            string defaultExt = null, bool addExtension = false, bool overwritePrompt = true) => null;

        public string ShowOpenDialog(string filter = null, string title = null, string filename = null, string initialDirectory = null,
            string defaultExt = null) => null;

        /// <summary>
        /// Returns null, not an empty array, when there are no files.
        /// </summary>
        public string[] ShowOpenMultiFileDialog(string filter = null, string title = null) => null;
    }
}
