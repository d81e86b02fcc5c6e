/*
 * ScriptableObject asset holding a list of page entries, each with a guid hidden in the inspector,
 * a read-only page name and a LazyLoad flag.
 */
using System;
using System.Collections.Generic;

using MessagePack;

using UnityEngine;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    public class UIPageSettings : ScriptableObject
    {
        [Serializable]
        public struct PageInfo
        {
            [HideInInspector]
            [ReadOnly]
            public string guid;

            [ReadOnly]
            public string PageName;
            public bool LazyLoad;
        }

        public List<PageInfo> PageInfos = new List<PageInfo>();
    }
}
