/*
 * Extension helpers for GameObject and Transform: get or add a component, build a slash-separated
 * hierarchy path, count the active siblings before a transform, and run a callback on components
 * found under an object using a pooled list. The methods are independent, and none keeps state
 * between calls.
 */
using System;
using MS.CommonUtils;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// GameObject 的扩展
    /// </summary>
    public static class GameObjectExt
    {
        /// <summary>
        /// 获取一个 GameObject 上的 Component，如果没有就添加一个
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="go"></param>
        /// <returns></returns>
        public static T GetOrAddComponent<T>(this GameObject go) where T : Component
        {
            // TryGetComponent prevents adding a duplicate; a new component is added only when none
            // exists.
            if (go.TryGetComponent(out T component))
            {
                return component;
            }

            return go.AddComponent<T>();
        }

        /// <summary>
        /// 获取 GameObject 完全的层级名称
        /// </summary>
        /// <param name="go"></param>
        /// <returns></returns>
        public static string GetFullName(this GameObject go)
        {
            var name = go.name;
            // Walks up to the root and puts each parent's name in front, so a Button under Panel
            // under Canvas gives "Canvas/Panel/Button".
            while (go.transform.parent != null)
            {
                go = go.transform.parent.gameObject;
                name = go.name + '/' + name;
            }

            return name;
        }

        /// <summary>
        /// 获取脚本使用队列中活跃的物体的正确的同级位置信息
        /// </summary>
        /// <param name="transform"></param>
        /// <returns></returns>
        public static int GetActiveSiblingIndex(this Transform transform)
        {
            int i = 0;
            int activeSiblingIndex = 0;
            Transform parent = transform.parent;
            // Needs a parent. Counts the active siblings before this one, and its own active state
            // is not checked: for children A (active), B (inactive), C (active), D, the result for
            // D is 2.
            while (i < parent.childCount)
            {
                var t = parent.GetChild(i);
                if (t == transform)
                {
                    return activeSiblingIndex;
                }

                if (t.gameObject.activeSelf)
                {
                    ++activeSiblingIndex;
                }

                ++i;
            }

            return -1;
        }

        public static void IterateChildren<T>(this GameObject go, Action<T> callback) where T : MonoBehaviour
        {
            var list = ListPool<T>.Request();
            try
            {
                go.GetComponentsInChildren<T>(list);
                foreach (var item in list)
                {
                    callback(item);
                }
            }
            finally
            {
                // This runs in finally, so the list goes back to the pool even if the callback
                // throws.
                ListPool<T>.Release(list);
            }
        }
    }
}
