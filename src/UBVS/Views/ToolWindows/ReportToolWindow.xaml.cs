/*
 * Code-behind of the report tool window; it only loads its XAML.
 */
using System.Windows.Controls;

namespace UBVS.Views.ToolWindows
{
    public partial class ReportToolWindow : UserControl
    {
        public ReportToolWindow()
        {
            InitializeComponent();
        }
    }
}
