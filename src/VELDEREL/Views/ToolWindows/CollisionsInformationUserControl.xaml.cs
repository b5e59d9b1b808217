using System.Windows;
using System.Windows.Controls;

namespace VELDEREL.Views.ToolWindows
{
  /// <summary>
  /// Interaction logic for CollisionsInformationUserControl.xaml
  /// </summary>
  public partial class CollisionsInformationUserControl : UserControl
  {
    /// <summary>
    /// Shows collisions information; the XAML defines no content.
    /// </summary>
    public CollisionsInformationUserControl()
    {
      InitializeComponent();
    }
  }
}
