/*
 * Forwards a bound int, float or bool to the Animator parameter named ParameterName, choosing
 * SetInteger, SetFloat or SetBool by which overload the binding calls; each overload does nothing
 * while no Animator component is held.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class AnimatorParameterTarget : CommonBindingTarget<Animator>, IBindingTarget<int>, IBindingTarget<float>, IBindingTarget<bool>
    {
        /// <summary>
        /// Passed unchanged to every setter, so one component drives a single parameter of whatever
        /// type the source supplies.
        /// </summary>
        public string ParameterName;

        public void UpdateValue(int value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.SetInteger(ParameterName, value);
        }

        public void UpdateValue(bool value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.SetBool(ParameterName, value);
        }

        public void UpdateValue(float value)
        {
            if (MyComponent == null)
            {
                return;
            }
            MyComponent.SetFloat(ParameterName, value);
        }

    }
}
