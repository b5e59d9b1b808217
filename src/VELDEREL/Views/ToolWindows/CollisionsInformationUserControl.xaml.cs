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
    /// Shows the collisions root node: its title and the collision pairs under it.
    /// </summary>
    public CollisionsInformationUserControl()
    {
      InitializeComponent();
    }
  }
}
