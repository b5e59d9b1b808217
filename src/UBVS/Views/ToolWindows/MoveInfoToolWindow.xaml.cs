/*
 * Code-behind of the move info tool window; it only loads its XAML.
 */
using System.Windows.Controls;

namespace UBVS.Views.ToolWindows
{
    public partial class MoveInfoToolWindow : UserControl
    {
        public MoveInfoToolWindow()
        {
            InitializeComponent();
        }
    }
}
