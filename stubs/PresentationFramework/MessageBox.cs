// Stand-in for WPF's PresentationFramework (the message box enums the window services name in
// their signatures, a bare Window, the main window's base, and the list view of the report) so
// that the quiet-mode window service, the launcher and the simulation view models load under Mono
// when the tests run. The build uses the real assembly.
namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4,
    }

    public class Window
    {
    }
}

namespace System.Windows.Data
{
    /// <summary>A view of a collection; the stand-in has no view to refresh.</summary>
    public class CollectionView
    {
        public virtual void Refresh()
        {
        }
    }

    /// <summary>A view of a list.</summary>
    public class ListCollectionView : CollectionView
    {
        public ListCollectionView(System.Collections.IList list)
        {
        }
    }
}
