/*
 * Manages one kind of tip. It clones ContentTemplate into instances, pools them after use, and
 * uses Mode to decide whether a new request may start one. On enable it registers with
 * TipGameObjectManager under Category, and the manager calls Spawn when a tip of that category is
 * shown. Each instance carries a TipRuntimeInfo that points back to this agent; when the instance
 * stops it calls Recycle, which puts it back in the pool and tells the manager. Queued instances
 * go to the manager, which starts them one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using Bloom.QuavoTra.Common;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// 提示代理，用于管理运行一个提示的对象.
    /// 框架提供了几种管理方式.
    /// 发送给 <see cref="TipGameObjectManager.ProcessTipStopped"/> 用于清理Tip示例.
    /// </summary>
    [ExecuteAlways]
    public class TipAgent : MonoBehaviour, IListItem
    {
        public enum RunMode
        {
            /// <summary>
            /// 单次执行/显示
            /// </summary>
            Single,
            /// <summary>
            /// 单次执行/显示，执行过程中，如果再次触发话，则重新执行/显示。
            /// </summary>
            Restart,
            /// <summary>
            /// 并行执行
            /// </summary>
            Parallel,
            /// <summary>
            /// 队列执行
            /// </summary>
            Queued,
        }
        /// <summary>
        /// 运行模式
        /// </summary>
        public RunMode Mode;
        /// <summary>
        /// 给 <see cref="TipGameObjectManager"/> 排队用的队列名
        /// </summary>
        public string QueueName;
        /// <summary>
        /// 分类
        /// </summary>
        public string Category;
        /// <summary>
        /// Tip 的预制体
        /// </summary>
        public GameObject ContentTemplate;
        /// <summary>
        /// 运行/执行时的父节点, 如果为空，则挂载在 Agent 的时候.
        /// </summary>
        public Transform RunParent;

        private Queue<TipRuntimeInfo> instancesPool;
        private List<TipRuntimeInfo> runnings;

        /// <summary>
        /// The oldest started instance; the Single and Restart modes look only at this one.
        /// </summary>
        private TipRuntimeInfo running
        {
            get
            {
                if (runnings.Count <= 0)
                {
                    return null;
                }

                return runnings[0];
            }
        }

        protected void Awake()
        {
            instancesPool = new Queue<TipRuntimeInfo>();
            runnings = new List<TipRuntimeInfo>();
        }

        protected void OnEnable()
        {
            // Without a template there is nothing to spawn, so the agent turns its own object off
            // and never registers.
            if (ContentTemplate == null)
            {
                gameObject.SetActive(false);
                return;
            }

            // Hidden so the template itself is not shown, and so that clones made from it start
            // inactive until Run activates them.
            ContentTemplate.SetActive(false);
            SingletonComponent<TipGameObjectManager>.Instance.Register(this);
        }

        protected void OnDisable()
        {
            if (ContentTemplate == null)
            {
                return;
            }

            SingletonComponent<TipGameObjectManager>.Instance.Unregister(this);
        }

        public void OnInstantiateFromTemplate(GameObject template, GameObject origin, GameObject instance, int index, string name)
        {
            // Makes the category distinct per copy: "Reward" with index 2 becomes "Reward.2", and
            // the name is used when the index is negative. The manager keys agents by this string,
            // so a registered copy moves to its new key.
            var registered = isActiveAndEnabled;
            // Unregister finds the agent by its current Category, so it has to run before the
            // rename.
            if (registered)
                SingletonComponent<TipGameObjectManager>.Instance.Unregister(this);
            Category = $"{origin.GetComponent<TipAgent>().Category}.{(index >= 0 ? index.ToString() : name)}";
            if (registered)
                SingletonComponent<TipGameObjectManager>.Instance.Register(this);
        }

        /// <summary>
        /// 运行/显示
        /// </summary>
        /// <param name="id">日志ID</param>
        public GameObject Spawn(int id)
        {
            var start = true;
            switch (Mode)
            {
                case RunMode.Single:
                    if (running != null)
                    {
                        Log.Warning("Tip", "Tip {0}(Single Mode) is running.", Category);
                        return null;
                    }

                    break;
                case RunMode.Restart:
                    if (running != null)
                    {
                        // Stop recycles the old instance at once, so the code below can take it
                        // from the pool again.
                        running.Stop();
                    }

                    break;
                case RunMode.Queued:
                    if (string.IsNullOrEmpty(QueueName))
                    {
                        QueueName = Category;
                    }

                    // Queued instances are not run here; the manager's queue starts them in turn.
                    start = false;
                    break;
            }

            GameObject go = null;
            if (instancesPool.Count > 0)
            {
                go = instancesPool.Dequeue().gameObject;
                // A pooled instance may still sit under RunParent from its last run, so it is
                // moved back under the agent first.
                if (go.transform.parent != transform && gameObject)
                {
                    go.transform.SetParent(transform, true);
                }
            }
            else
            {
                go = Instantiate(ContentTemplate, transform);
            }

            go.name = string.Format($"{ContentTemplate.name}.{id}");
            // The template may lack TipRuntimeInfo, so the component is added on first use; later
            // reuse finds the one already there.
            var data = go.GetOrAddComponent<TipRuntimeInfo>();
            if (RunParent != null)
            {
                go.transform.SetParent(RunParent, true);
            }

            data.Agent = this;
            if (start)
            {
                data.Run(id);
            }

            // Recorded whether or not it was started, so Recycle can remove it later.
            runnings.Add(data);

            if (Mode == RunMode.Queued)
            {
                SingletonComponent<TipGameObjectManager>.Instance.QueueTip(QueueName, go);
            }

            return go;
        }

        /// <summary>
        /// 由TipRuntimeInfo调用回收自身
        /// </summary>
        /// <param name="instance"></param>
        public void Recycle(TipRuntimeInfo instance)
        {
            runnings.Remove(instance);
            // Deactivated before pooling, so a reused instance stays hidden until Run shows it
            // again.
            instance.gameObject.SetActive(false);
            instancesPool.Enqueue(instance);
            SingletonComponent<TipGameObjectManager>.Instance.ProcessTipStopped(instance.gameObject);
        }
    }
}
