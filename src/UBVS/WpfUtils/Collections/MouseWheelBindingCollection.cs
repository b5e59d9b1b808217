using System.Collections.ObjectModel;

namespace UBVS.WpfUtils.Collections
{
    /// <summary>
    /// The viewer's bindings for turning the mouse wheel.
    /// </summary>
    public class MouseWheelBindingCollection : ObservableCollection<ViewerMouseBinding>
    {
    }
}
