/*
 * Code-behind of the toolpath analysis tool window; it only loads its XAML.
 */
using System.Windows.Controls;

namespace UBVS.Views.ToolWindows
{
    public partial class ToolpathAnalysisToolWindow : UserControl
    {
        public ToolpathAnalysisToolWindow()
        {
            InitializeComponent();
        }
    }
}
