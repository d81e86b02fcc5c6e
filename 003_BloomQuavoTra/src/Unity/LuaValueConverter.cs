/*
 * Wraps one code string in a struct that Unity can serialize.
 */
namespace Bloom.QuavoTra.Unity
{
    [System.Serializable]
    public struct LuaValueConverter
    {
        public string code;
    }
}
