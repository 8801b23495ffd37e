// Stand-in for Dreamteck Splines, Colyseus and the project's Assets.Scripts: namespaces that src only imports.
namespace Dreamteck.Splines
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Colyseus.Schema
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Assets.Scripts
{
    internal static class NamespaceAnchor
    {
    }
}
