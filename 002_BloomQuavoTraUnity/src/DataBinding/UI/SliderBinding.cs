/*
 * Binds a RatioValueBinding value to the required Slider through SliderValueTarget.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	[RequireComponent(typeof(Slider))]
	[BindingTargetType(typeof(SliderValueTarget))]
	[DefaultExecutionOrder(20)]
	public class SliderBinding : RatioValueBinding { }
}
