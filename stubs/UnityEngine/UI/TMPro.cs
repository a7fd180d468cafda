// Stands in for the TextMeshPro namespace (TMPro): a plain stand-in, not the real thing. src only imports the namespace; no TMP type is used.
namespace TMPro
{
    // Keeps the namespace present in the assembly, so `using TMPro;` resolves.
    internal static class NamespaceMarker
    {
    }
}
