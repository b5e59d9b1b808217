// Stand-in for WPF's PresentationFramework (the message box enums the window services name in
// their signatures, and a bare Window, the main window's base) so that the quiet-mode window
// service and the launcher load under Mono when the tests run. The build uses the real assembly.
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
