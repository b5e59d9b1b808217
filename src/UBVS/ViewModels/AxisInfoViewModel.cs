using System;
using System.Windows.Input;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>
    /// One machine axis a user moves by hand. It starts at the axis node's value; setting either
    /// value raises AxisValueChanged with the new absolute value.
    /// </summary>
    public class AxisInfoViewModel : ViewModelBase, IAxisInfoViewModel
    {
        private float absoluteValue;
        private float relativeOrigin;

        public AxisInfoViewModel(AxisNode node, int channelId, IAxisGroupViewModel group)
        {
            Name = node.Id;
            ChannelId = channelId;
            IsRotation = node is RotationAxisNode;
            InitialValue = absoluteValue = node.Value;
            Group = group;
            IncrementCommand = new DelegateCommand(increment => AbsoluteValue += GetIncrementValue((Increment)(int)increment));
            DecrementCommand = new DelegateCommand(increment => AbsoluteValue -= GetIncrementValue((Increment)(int)increment));
        }

        public int ChannelId { get; }

        public bool IsRotation { get; }

        /// <summary>
        /// The machine tree's axis nodes carry no travel limits, so every axis is unbounded.
        /// </summary>
        public float OuterMaxLimit => float.MaxValue;

        public float MaxValue => float.MaxValue;

        public float OuterMinLimit => float.MinValue;

        public float MinValue => float.MinValue;

        public float InitialValue { get; }

        public float AbsoluteValue
        {
            get { return absoluteValue; }
            set
            {
                absoluteValue = value;
                OnPropertyChanged(nameof(AbsoluteValue));
                OnPropertyChanged(nameof(RelativeValue));
                AxisValueChanged?.Invoke(this, new AxisValue(Name, value));
            }
        }

        /// <summary>
        /// The value from where relative mode was switched on; the absolute value outside it.
        /// </summary>
        public float RelativeValue
        {
            get { return absoluteValue - relativeOrigin; }
            set { AbsoluteValue = value + relativeOrigin; }
        }

        public string Name { get; }

        public IAxisGroupViewModel Group { get; }

        public bool InRelativeMode { get; private set; }

        public void SwitchRelativeMode()
        {
            InRelativeMode = !InRelativeMode;
            relativeOrigin = InRelativeMode ? absoluteValue : 0;
            OnPropertyChanged(nameof(InRelativeMode));
            OnPropertyChanged(nameof(RelativeValue));
        }

        public event EventHandler<AxisValue> AxisValueChanged;

        public float SmallIncrementValue => 0.01f;

        public float MediumIncrementValue => 0.1f;

        public float LargeIncrementValue => 1f;

        /// <summary>
        /// Moves the axis up by the jog increment whose Increment index is the parameter: one tick
        /// of the jog wheel.
        /// </summary>
        public ICommand IncrementCommand { get; }

        /// <summary>
        /// Moves the axis down by the jog increment whose Increment index is the parameter.
        /// </summary>
        public ICommand DecrementCommand { get; }

        private float GetIncrementValue(Increment increment)
        {
            return increment == Increment.Small ? SmallIncrementValue : increment == Increment.Medium ? MediumIncrementValue : LargeIncrementValue;
        }
    }
}
