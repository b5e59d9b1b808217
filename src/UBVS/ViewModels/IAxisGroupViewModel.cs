/*
 * Describes a named group of axes: axis names in one ordering, two collections of axis view
 * models, and a method that takes arrays of AxisValue.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MeldeRix.Streaming.Model;

namespace UBVS.ViewModels
{
  public interface IAxisGroupViewModel
  {
    string GroupName { get; }
    IEnumerable<string> AxesInOrderAsFoundInMachine { get; }
    IEnumerable<IAxisInfoViewModel> AxesViewModels { get; }
    ObservableCollection<IAxisInfoViewModel> CompleteSetAxisViewModels { get; }
    void ReceiveAxesState(AxisValue[] axisValues);
  }
}
