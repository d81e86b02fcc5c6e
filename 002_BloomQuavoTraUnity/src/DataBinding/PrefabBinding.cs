/*
 * A string binding whose BindingTargetType attribute pairs it with PrefabTarget.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    [BindingTargetType(typeof(PrefabTarget))]
    public class PrefabBinding : DBaseDataBinding<string>
    {
    }
}
