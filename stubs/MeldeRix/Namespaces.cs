// Stand-in for the vendor kernel's namespaces that the project's files import but whose types it
// does not use: each gets an internal marker so that the using directives resolve.

namespace MeldeRix.Sharing
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.UIIntegration
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Util.Maybe
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Verify
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Util.Math
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Util.Tree
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Streaming.Verification
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Api
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Core
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Core.Graphics
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Graphics.Scene
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldeRix.Process
{
    internal static class NamespaceMarker
    {
    }
}
