/*
 * Describes one axis channel: outer and inner float limits, an initial value, settable absolute
 * and relative values, a back-reference to its group, step sizes from IIncrement, and a
 * relative-mode switch with a value-changed event.
 */
using System;
using MeldeRix.Streaming.Model;

namespace UBVS.ViewModels
{
  public interface IAxisInfoViewModel : IIncrement
  {
    int ChannelId { get; }
    bool IsRotation { get; }
    float OuterMaxLimit { get; }
    float MaxValue { get; }
    float OuterMinLimit { get; }
    float MinValue { get; }
    float InitialValue { get; }
    float AbsoluteValue { get; set; }
    float RelativeValue { get; set; }
    string Name { get; }
    IAxisGroupViewModel Group { get; }
    bool InRelativeMode { get; }
    void SwitchRelativeMode();
    event EventHandler<AxisValue> AxisValueChanged;
  }
}
