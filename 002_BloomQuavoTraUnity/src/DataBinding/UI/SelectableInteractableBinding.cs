/*
 * Binds a bool to the required Selectable through SelectableInteractableTarget, at execution order
 * 20.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	[RequireComponent(typeof(Selectable))]
	[BindingTargetType(typeof(SelectableInteractableTarget))]
	[DefaultExecutionOrder(20)]
	public class SelectableInteractableBinding : DBaseDataBinding<bool> { }
}
