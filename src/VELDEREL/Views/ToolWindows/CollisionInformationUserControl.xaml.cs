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
    /// Shows one collision pair: its name and its two node groups.
    /// </summary>
    public CollisionInformationUserControl()
    { 
      InitializeComponent();
    }
  }
}
