// Stands in for the game's Splatform and SoftReferenceableAssets namespaces (plain stand-ins, not the real thing). Splatform's
// PlatformUserID is the author argument of Minimap.AddPin; SoftReferenceableAssets is only imported by src, and a namespace exists
// for `using` only if it holds a type, hence the internal marker.
namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

namespace SoftReferenceableAssets
{
    internal static class NamespaceMarker
    {
    }
}
