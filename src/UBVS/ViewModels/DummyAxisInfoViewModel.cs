/*
 * Stores axis values without acting on them: every settable property is a plain auto-property with
 * no range check, so a value such as AbsoluteValue may lie outside MinValue and MaxValue.
 */
namespace UBVS.ViewModels
{
    using System;
    using MeldeRix.Streaming.Model;
    using UBVS.WpfUtils;

    /// <summary>
    /// Provides dummy data for a single axis, without controlling an axis.
    /// </summary>
    public class DummyAxisInfoViewModel : ViewModelBase, IAxisInfoViewModel, IIncrement
    {
        /// <summary>
        /// The name is checked first, so a null name throws ArgumentNullException before the group
        /// is checked.
        /// </summary>
        public DummyAxisInfoViewModel(string name, IAxisGroupViewModel group)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Group = group ?? throw new ArgumentNullException(nameof(group));
        }

        public int ChannelId { get; set; }

        public bool IsRotation { get; set; }

        public float MaxValue { get; set; }

        /// <summary>
        /// OuterMaxLimit and OuterMinLimit have neither a setter nor an initializer, so both always
        /// read as 0.
        /// </summary>
        public float OuterMaxLimit { get; }

        public float MinValue { get; set; }

        public float OuterMinLimit { get; }

        public float InitialValue { get; set; }

        public float AbsoluteValue
        {
            get;
            set;
        }

        public float RelativeValue
        {
            get;
            set;
        }

        public string Name { get; }

        public event EventHandler<AxisValue> AxisValueChanged;

        public float SmallIncrementValue { get; set; }

        public float MediumIncrementValue { get; set; }

        public float LargeIncrementValue { get; set; }

        /// <summary>
        /// This method does nothing, and InRelativeMode is never set, so it stays false.
        /// </summary>
        public void SwitchRelativeMode()
        {
        }

        public bool InRelativeMode { get; private set; }

        public IAxisGroupViewModel Group { get; }
    }
}
