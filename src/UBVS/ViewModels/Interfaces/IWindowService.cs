/*
 * Window and dialog service: it shows dialog view models, warnings, confirmations and errors, and
 * file save and open dialogs for one or several files, and it can force-close all windows.
 */
using System.Windows;
using UBVS.ViewModels.Dialogs;

namespace UBVS.ViewModels.Interfaces
{
  public interface IWindowService
  {
    void ForceCloseAllWindows();

    void Show(IDialogViewModel viewModel);
    void ShowWarning(string messageBoxText, string caption, string details = null);
    /// <summary>
    /// The nullable bool result can hold true, false or no value.
    /// </summary>
    bool? ShowConfirmation(string messageBoxText, string caption, MessageBoxButton button);
    void ShowError(string messageBoxText, string caption);
    /// <summary>
    /// Every parameter is optional; overwritePrompt defaults to true and addExtension to false.
    /// </summary>
    string ShowSaveDialog(
      string filter = null,
      string title = null,
      string filename = null,
      string initialDirectory = null,
      string defaultExt = null,
      bool addExtension = false,
      bool overwritePrompt = true);
    string ShowOpenDialog(
      string filter = null,
      string title = null,
      string filename = null,
      string initialDirectory = null,
      string defaultExt = null);
    string[] ShowOpenMultiFileDialog(string filter = null, string title = null);
  }
}
