/*
 * Marker component holding an IncludeDescendants flag; its own code adds no behavior.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public class NonPickable : MonoBehaviour
    {
        public bool IncludeDescendants;

        protected void Awake()
        {
        }
    }

  
}
