/*
 * Dialog view model contract: focus callbacks, a close request, a DialogClosing event and a
 * settable window service.
 */
using System;
using UBVS.ViewModels.Interfaces;

namespace UBVS.ViewModels.Dialogs
{
  public interface IDialogViewModel
  {
    event EventHandler DialogClosing;
    Interfaces.IWindowService WindowService { get; set; }
    void GotFocus();
    void LostFocus();
    void RequestClose();
  }
}
