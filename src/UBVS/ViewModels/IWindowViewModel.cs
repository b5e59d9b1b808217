/*
 * Window control: an active flag plus activate, hide, show and close requests.
 */
namespace UBVS.ViewModels
{
  public interface IWindowViewModel
  {
    bool IsActive { get; }
    void RaiseActivate();
    void RaiseHide();
    void RaiseShow();
    void RequestClose();
  }
}
