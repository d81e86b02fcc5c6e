using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    // Later than default, so that transform etc can use it
    [DefaultExecutionOrder(20)]
    public class Vector2ValueBinding : DBaseDataBinding<Vector2>
    {
    }
}
