/*
 * Turns a bound bool into events: after each subscriber change it invokes OnEvent for true or
 * OffEvent for false. It uses DefaultValue when no value exists and UseDefaultValue is set, and
 * invokes nothing when neither holds.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bloom.QuavoTra.Unity.DataBinding.UI
{
	public class SwitchBinding : DBaseDataBinding<bool>
	{
		[SerializeField]
		public UnityEvent OnEvent;
		[SerializeField]
		public UnityEvent OffEvent;

		protected override void Awake()
		{
			base.Awake();
		}

		public override void OnSubscribeChanged(IDBaseSubscriber subscriber)
		{
			base.OnSubscribeChanged(subscriber);
			if (this.subscriber.ValueExist || UseDefaultValue)
			{
				UpdateComponent(this.subscriber.ValueExist ? this.subscriber.Value : DefaultValue);
			}
		}

		public void UpdateComponent(bool value)
		{
			if (value)
			{
				OnEvent.Invoke();
			}
			else
			{
				OffEvent.Invoke();
			}
		}
	}
}
