/*
 * Raises NodeDisplayAttributesChanged using the delegate declared beside IMachineNodeViewModel.
 */
namespace UBVS.ViewModels
{
  public interface INodeDisplayAttributesChangedNotifier
  {
    event NodeDisplayAttributesChangedDelegate NodeDisplayAttributesChanged;
  }
}
