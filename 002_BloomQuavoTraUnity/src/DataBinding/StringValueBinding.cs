/*
 * A binding that carries plain string values, run at execution order 20.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class StringValueBinding : DBaseDataBinding<string>
    {
    }
}
