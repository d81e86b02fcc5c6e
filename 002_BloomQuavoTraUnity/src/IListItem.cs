/*
 * Lets components in a list clone learn their template, source object, index and name.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
	public interface IListItem
	{
		void OnInstantiateFromTemplate(GameObject template, GameObject origin, GameObject instance, int index, string name);
	}
}
