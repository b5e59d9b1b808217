using System.Windows.Controls;

namespace VELDEREL.Views.ToolWindows
{
  /// <summary>
  /// Interaction logic for CollisionObjectsUserControl.xaml
  /// </summary>
  public partial class CollisionObjectsUserControl : UserControl
  {
    /// <summary>
    /// Hosts one collision group: its add and remove buttons, its list of nodes, and while adding,
    /// the machine nodes still free with Done and Cancel.
    /// </summary>
    public CollisionObjectsUserControl()
    {
      InitializeComponent();
    }
  }
}
