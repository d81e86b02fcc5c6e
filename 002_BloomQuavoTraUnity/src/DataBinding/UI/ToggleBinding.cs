/*
 * Binds a bool to the required Toggle through ToggleValueTarget, inverted when Reverse is set. At
 * Awake it makes the Toggle non-interactable, so only the binding changes it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	[RequireComponent(typeof(Toggle))]
	[BindingTargetType(typeof(ToggleValueTarget))]
	[DefaultExecutionOrder(20)]
	public class ToggleBinding : DBaseDataBinding<bool>
	{
		[SerializeField]
		private bool Reverse;

		protected override void Awake()
		{
			base.Awake();
			var toggle = GetComponent<Toggle>();
			toggle.interactable = false;
		}
		
		protected override bool TransformData(bool source)
		{
			return base.TransformData(Reverse ? !source : source);
		}
	}
}
