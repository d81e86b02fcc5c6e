namespace Bloom.QuavoTra.Unity.DataBinding
{
	/// <summary>
	/// Marks a component that outputs values of type T to its binding targets.
	/// </summary>
	public interface IHasBindingTarget<T>
	{
	}
}
