/*
 * Outputs a bool that tells whether data exists at its single path, XORed with Revert. It uses an
 * existence subscriber built in Awake and rechecks it on each subscription change.
 */
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    // This one should goes first than UI stuff, thus the order value
    [DefaultExecutionOrder(18)]
    public class ValidBinding : DBaseDataBindingTo<bool>
    {
        public bool Revert = false;

        protected override bool HasDefaultValue => true;
        
        /// <summary>
        /// Exposes slot 0 of the base subscriber array, typed as the existence subscriber that
        /// Awake stores there.
        /// </summary>
        protected DBaseExistenceSubscriber subscriber
        {
            get => (DBaseExistenceSubscriber)subscribers[0];
            set => subscribers[0] = value;
        }
        
        protected override void Awake()
        {
            base.Awake();
            PreparePaths(1);

            // PreparePaths(1) must run before this line, so the first path's datum and slot 0
            // exist.
            subscriber = PathDatum.Datum[0].BuildExistence(this);
        }
        
        public override void OnSubscribeChanged(IDBaseSubscriber subscriber)
        {
            // Changes arriving while the object is inactive in the hierarchy are not pushed.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            UpdateTargetValue(Revert ^ this.subscriber.ValueExist);
        }
    }
}
