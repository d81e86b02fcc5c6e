/*
 * Declares no members, so everything it does comes from its SingletonComponent base.
 */
using UnityEngine;
using Bloom.QuavoTra.Unity.UI.Extension;

namespace Bloom.QuavoTra.Unity.Utils
{
    public class Win32Console : SingletonComponent<Win32Console>
    {
    }
}
