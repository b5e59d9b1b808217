using System.Windows.Controls;

namespace VELDEREL.Views.ToolWindows
{
  /// <summary>
  /// Interaction logic for CollisionObjectsUserControl.xaml
  /// </summary>
  public partial class CollisionObjectsUserControl : UserControl
  {
    /// <summary>
    /// Hosts the button and list of collision nodes.
    /// </summary>
    public CollisionObjectsUserControl()
    {
      InitializeComponent();
    }
  }
}
