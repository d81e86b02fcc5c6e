/*
 * Contracts for data binding: a binding component starts and stops binding and is handed each
 * subscriber change through OnSubscribeChanged; a subscriber subscribes, unsubscribes and can save
 * itself as path data; a target receives typed values through UpdateValue.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
	[System.Serializable]
	public struct DBasePathDatum
	{
		public DBasePathData[] Datum;
	}
	public interface IBindingTargetData
	{
		GameObject GameObject { get; set; }
		IBindingTarget<T> GetTarget<T>();
		void UpdateValue<T>(T value);
		void Initialize();
		void OnDestroy();
	}

	public interface IBindingTarget<T> : IBindingTarget
	{
		void UpdateValue(T value);
	}

	public interface IDBaseDataBinding
	{
		GameObject gameObject { get; }
		bool IsBinding { get; }
		T GetComponentInParent<T>();
		void OnSubscribeChanged(IDBaseSubscriber subscriber);
		void StartBinding();
		void StopBinding();
	}

	public interface IDBaseSubscriber
	{
		bool IsSubscribed { get; }
		bool ValueExist { get; }
		bool TrySubscribe();
		void Unsubscribe();
		void Retain();
		DBasePathData SaveAsData();
	}
}
