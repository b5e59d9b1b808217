/*
 * Code-behind of the stock compare tool window; it only loads its XAML.
 */
using System.Windows.Controls;

namespace UBVS.Views.ToolWindows
{
    public partial class StockCompareToolWindow : UserControl
    {
        public StockCompareToolWindow()
        {
            InitializeComponent();
        }
    }
}
