/*
 * Moves this object's parent, not the object itself, to the last place among its siblings.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public class SiblingUpdateComponent : MonoBehaviour
    {
        public void MoveToLastSibling()
        {
            transform.parent.SetAsLastSibling();
        }
        
        
    }
}
