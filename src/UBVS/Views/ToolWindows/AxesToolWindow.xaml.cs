/*
 * Code-behind of the axes tool window: its button switches the relative mode of the axis selected
 * in AxisSwitch. When nothing is selected, or the selection is not an IAxisInfoViewModel, the
 * click does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using UBVS.ViewModels;

namespace UBVS.Views.ToolWindows
{
    public partial class AxesToolWindow : UserControl
    {
        public AxesToolWindow()
        {
            InitializeComponent();
        }

        private void RelativeMode_Click(object sender, RoutedEventArgs e)
        {
            (AxisSwitch.SelectedItem as IAxisInfoViewModel)?.SwitchRelativeMode();
        }
    }
}
