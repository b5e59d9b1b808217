// Stand-in for Actipro's namespaces that the project's files import but whose types it does not
// use: each gets an internal marker so that the using directives resolve.

namespace ActiproSoftware.Windows
{
    internal static class NamespaceMarker
    {
    }
}

namespace ActiproSoftware.Windows.Controls
{
    internal static class NamespaceMarker
    {
    }
}

namespace ActiproSoftware.Windows.Controls.DataGrid
{
    internal static class NamespaceMarker
    {
    }
}

namespace ActiproSoftware.Windows.Data
{
    internal static class NamespaceMarker
    {
    }
}
