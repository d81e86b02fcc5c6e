/*
 * The float version of TweenValue, run at execution order 20.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class TweenFloatValue : TweenValue<float>
    {
    }
}
