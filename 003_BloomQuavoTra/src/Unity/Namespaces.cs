// LuaUnity and the Lua binding converters import these namespaces; nothing of theirs is used yet.
namespace Bloom.QuavoTra.Unity.UI.Layout
{
    static class NamespaceDoc
    {
    }
}

namespace Bloom.QuavoTra.Unity.Pool
{
    static class NamespaceDoc
    {
    }
}
