/*
 * Code-behind of the machine tool window; it only loads its XAML.
 */
using System.Windows.Controls;

namespace UBVS.Views.ToolWindows
{
    public partial class MachineToolWindow : UserControl
    {
        public MachineToolWindow()
        {
            InitializeComponent();
        }
    }
}
