/*
 * Marker PropertyAttribute with no members and no behavior of its own.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public class ReadOnlyAttribute : PropertyAttribute
    {
    }
}
