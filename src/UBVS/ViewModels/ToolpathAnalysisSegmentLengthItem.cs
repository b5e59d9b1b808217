using System;
using System.ComponentModel;
using System.Globalization;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A band of the segment length mode: segments from Start up to the Start of the next band
    /// get this band's colour. The bands form a chain through Next; the last band's Next is a
    /// sentinel that starts at positive infinity.
    /// </summary>
    public class ToolpathAnalysisSegmentLengthItem : ToolpathAnalysisItem
    {
        private bool disposed;
        private double start;
        private ToolpathAnalysisSegmentLengthItem next;

        public ToolpathAnalysisSegmentLengthItem(IMainViewModel mainViewModel)
            : base(mainViewModel)
        {
            StartAsString = new NumberAsString(start, ApplyStart);
        }

        /// <summary>
        /// Setting it also rewrites StartAsString from the value.
        /// </summary>
        public double Start
        {
            get { return start; }
            set
            {
                StartAsString.SetValue(value);
                ApplyStart(value);
            }
        }

        /// <summary>
        /// The Start as the user typed it, so that an edit keeps its text.
        /// </summary>
        public NumberAsString StartAsString { get; }

        /// <summary>
        /// The Start of the next band; positive infinity for a band without a next one.
        /// </summary>
        public double End
        {
            get { return next?.Start ?? double.PositiveInfinity; }
        }

        /// <summary>
        /// End follows the next band's Start, so a change of it is announced here as well.
        /// </summary>
        public ToolpathAnalysisSegmentLengthItem Next
        {
            get { return next; }
            set
            {
                if (next != null)
                {
                    next.PropertyChanged -= Next_PropertyChanged;
                }
                next = value;
                if (next != null)
                {
                    next.PropertyChanged += Next_PropertyChanged;
                }
                OnPropertyChanged("Next");
                OnPropertyChanged("End");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && next != null)
                {
                    next.PropertyChanged -= Next_PropertyChanged;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        private void ApplyStart(double value)
        {
            if (start != value)
            {
                start = value;
                OnPropertyChanged("Start");
            }
        }

        private void Next_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Start")
            {
                OnPropertyChanged("End");
            }
        }
    }

    /// <summary>
    /// A number together with the text it is shown as. Text the user types is kept as typed when
    /// it holds a finite number; other text is refused and the old text shown again.
    /// </summary>
    public class NumberAsString : INotifyPropertyChanged
    {
        private readonly Action<double> valueEdited;
        private string text;

        /// <summary>
        /// valueEdited is told the new value after an edit of the text or a copy, not after
        /// SetValue.
        /// </summary>
        public NumberAsString(double value, Action<double> valueEdited)
        {
            this.valueEdited = valueEdited ?? throw new ArgumentNullException(nameof(valueEdited));
            Value = value;
            text = Format(value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public double Value { get; private set; }

        public string String
        {
            get { return text; }
            set
            {
                double? parsed = NumericStringBinding<double>.GetValueFromText(value);
                if (parsed.HasValue)
                {
                    Set(parsed.Value, value);
                    valueEdited(parsed.Value);
                }
                else
                {
                    OnPropertyChanged("String");
                }
            }
        }

        /// <summary>
        /// Takes over the other's value and its text as it stands.
        /// </summary>
        public void CopyValueAndString(NumberAsString other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            Set(other.Value, other.String);
            valueEdited(other.Value);
        }

        /// <summary>
        /// Sets the value and writes the text from it.
        /// </summary>
        public void SetValue(double value)
        {
            Set(value, Format(value));
        }

        public override string ToString() => text;

        private static string Format(double value)
        {
            if (double.IsPositiveInfinity(value))
            {
                return "\u221E";
            }
            if (double.IsNegativeInfinity(value))
            {
                return "-\u221E";
            }
            return value.ToString("G6", CultureInfo.CurrentCulture);
        }

        private void Set(double value, string newText)
        {
            Value = value;
            text = newText;
            OnPropertyChanged("Value");
            OnPropertyChanged("String");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
