/*
 * Binds a string to this object's Image through ImageTarget, at execution order 20.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	[RequireComponent(typeof(UnityEngine.UI.Image))]
	[BindingTargetType(typeof(ImageTarget))]
	[DefaultExecutionOrder(20)]
	public class ImageBinding : DBaseDataBinding<string> { }
}
