using System.Windows.Controls;

namespace UBVS.Views.ToolWindows
{
    public partial class MoveListToolWindow : UserControl
    {
        public MoveListToolWindow()
        {
            InitializeComponent();
        }
    }
}
