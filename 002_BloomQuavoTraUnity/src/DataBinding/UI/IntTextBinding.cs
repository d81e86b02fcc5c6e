/*
 * Binds an int to the required Text through TextIntTarget, at execution order 20.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	[RequireComponent(typeof(Text))]
	[BindingTargetType(typeof(TextIntTarget))]
	[DefaultExecutionOrder(20)]
	public class IntTextBinding : DBaseDataBinding<int> { }
}
