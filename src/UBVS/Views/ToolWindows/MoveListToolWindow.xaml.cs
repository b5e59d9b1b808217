using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using UBVS.ViewModels;

namespace UBVS.Views.ToolWindows
{
    public partial class MoveListToolWindow : UserControl
    {
        public MoveListToolWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An operation's move grid gets a column per column of the move list, bound to that part
        /// of each move and shown while the column is checked.
        /// </summary>
        private void Moves_Initialized(object sender, System.EventArgs e)
        {
            foreach (var column in ((MoveListViewModel)MoveList.DataContext).Columns)
            {
                var gridColumn = new DataGridTextColumn { Header = column.Definition.Header, Binding = new Binding(nameof(IMoveViewModel.MoveParts) + "." + column.Definition.PropertyName) };
                gridColumn.Visibility = column.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                column.IsCheckedChanged += (s, a) => gridColumn.Visibility = column.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                ((DataGrid)sender).Columns.Add(gridColumn);
            }
        }
    }
}
