/*
 * Wraps a column definition with a display position and a checked flag for column selection. The
 * constructor goes through the IsChecked setter, but no handler can be attached yet when it runs.
 */
using System;
using UBVS.WpfUtils;

namespace UBVS.ViewModels.MoveList.Columns
{
    public class SelectableMoveColumnViewModel : ViewModelBase, ISelectableMoveColumnViewModel
    {
        public SelectableMoveColumnViewModel(ColumnDefinition definition, int position, bool isChecked = true)
        {
            Definition = definition;
            Position = position;
            IsChecked = isChecked;
        }
        public ColumnDefinition Definition { get; private set; }

        public int Position { get; set; }

        private bool isChecked;
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // The event is raised only on a real change, so assigning the current value again
                // notifies nobody.
                if (isChecked != value)
                {
                    isChecked = value;
                    IsCheckedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsCheckedChanged;
    }
}
