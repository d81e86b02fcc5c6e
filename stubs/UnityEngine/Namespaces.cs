// Stand-in for the UnityEngine namespaces that this project's code imports without using any of their
// types (UnityEngine.AI, UnityEngine.Rendering, UnityEngine.Assertions). A namespace exists only
// through a type in it, so each holds one empty placeholder.
namespace UnityEngine.AI
{
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Rendering
{
    internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Assertions
{
    internal static class NamespacePlaceholder { }
}
