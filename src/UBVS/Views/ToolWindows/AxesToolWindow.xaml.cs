using System.Windows.Controls;

namespace UBVS.Views.ToolWindows
{
    public partial class AxesToolWindow : UserControl
    {
        public AxesToolWindow()
        {
            InitializeComponent();
        }
    }
}
