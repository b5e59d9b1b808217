using System.Windows;
using System.Windows.Controls;

namespace VELDEREL.Views.ToolWindows
{
  /// <summary>
  /// Interaction logic for CollisionInformationUserControl.xaml
  /// </summary>
  public partial class CollisionInformationUserControl : UserControl
  {
    /// <summary>
    /// Shows collision information; the XAML defines no content.
    /// </summary>
    public CollisionInformationUserControl()
    { 
      InitializeComponent();
    }
  }
}
