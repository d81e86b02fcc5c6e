/*
 * Instantiates the Addressables prefab named by a bound string under targetGO's transform and
 * keeps one live instance. The previous instance is released on each new value and on destroy.
 * lastValue records the newest request, so a load that finishes after a newer value has arrived is
 * thrown away.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public class PrefabTarget : CommonBindingTarget, IBindingTarget<string>, ISerializationCallbackReceiver
    {
        [SerializeField]
        public string[] AssetLabels = new[] {"prefab"};

        /// <summary>
        /// Holds the addresses whose loads are in flight. It is rebuilt after deserialization, so
        /// each object starts with its own empty list.
        /// </summary>
        private List<string> instantiating = new List<string>();

        private GameObject lastInstance;
        private string lastValue;

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            instantiating = new List<string>();
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        public async void UpdateValue(string value)
        {
            // Cleanup runs first, so even a blank value removes the current instance.
            Cleanup();
            lastValue = value;
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // A second request for an address that is still loading is dropped. The earlier load
            // then becomes lastInstance, because lastValue matches it again.
            if (instantiating.IndexOf(value) >= 0)
            {
                return;
            }

            GameObject result = null;

            instantiating.Add(value);
            try
            {
                result = await Addressables.InstantiateAsync(value, targetGO == null ? null : targetGO.transform, false, AssetLabels);
            }
            finally
            {
                instantiating.Remove(value);
            }

            // A newer value arrived during the await, so this instance is hidden and released. A
            // null result is logged instead.
            if (lastValue != value)
            {
                if (result == null)
                {
                    Debug.Log("Bad asset address " + value);
                }
                else
                {
                    result.gameObject.SetActive(false);
                    Addressables.ReleaseInstance(result);
                }

                return;
            }

            lastInstance = result;
        }

        public override void OnDestroy()
        {
            Cleanup();
            base.OnDestroy();
        }

        private void Cleanup()
        {
            if (lastInstance == null)
            {
                return;
            }

            lastInstance.gameObject.SetActive(false);
            Addressables.ReleaseInstance(lastInstance);
            lastInstance = null;
            lastValue = null;
        }

    }
}
