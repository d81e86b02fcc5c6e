/*
 * Declares one action taking a bool, for implementers to define.
 */
namespace Bloom.QuavoTra.Unity.UI.Extension
{
	public interface IOpenAction
	{
		void DoAction(bool value);
	}
}
