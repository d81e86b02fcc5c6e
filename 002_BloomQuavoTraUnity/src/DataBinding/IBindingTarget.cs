namespace Bloom.QuavoTra.Unity.DataBinding
{
	/// <summary>
	/// Marks a component that takes bound values; the generic IBindingTarget names the type.
	/// </summary>
	public interface IBindingTarget
	{
	}
}
