/*
 * Connects TipManager to the tip agents in the scene. In Awake it passes ShowTip and ValidateTip
 * to TipManager.OnTip. ShowTip asks every agent registered under a category to spawn, and records
 * each returned instance under the tip id in both directions. When an instance stops, its agent
 * reports this through ProcessTipStopped, which drops those records and passes the id to
 * TipManager.NotifyTipDone. Queued instances wait in named queues that Update works through, with
 * one running tip per queue at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bloom.QuavoTra.Gameplay;
using Bloom.QuavoTra.Unity.DataBinding;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public class TipGameObjectManager : SingletonComponent<TipGameObjectManager>
    {
        /// <summary>
        /// Maps each instance to its tip id; it is the reverse of runningTips and is used to find
        /// the id when an instance stops or leaves a queue.
        /// </summary>
        private readonly Dictionary<GameObject, int> runningTipsId;
        private readonly Dictionary<int, List<GameObject>> runningTips;

        /// <summary>
        /// Agents by Category. Several agents may share one category, and each spawns its own
        /// instance.
        /// </summary>
        private readonly Dictionary<string, List<TipAgent>> tipAgents;
        private readonly Dictionary<string, Queue<GameObject>> queuedTips;

        public TipGameObjectManager()
        {
            runningTipsId = new();
            runningTips = new();
            tipAgents = new();
            queuedTips = new();
        }

        public void Init()
        {
        }

        protected void Awake()
        {
            TipManager.OnTip(ShowTip, ValidateTip);
        }

        protected void Update()
        {
            foreach (var pair in queuedTips)
            {
                RunQueue(pair.Value);
            }
        }

        /// <summary>
        /// 由 <see cref="TipAgent"/> 调用注册自身
        /// </summary>
        /// <param name="agent"></param>
        public void Register(TipAgent agent)
        {
            // The key is the Category held at this moment, so changing it later needs an
            // Unregister before and a Register after.
            var key = agent.Category;
            if (!tipAgents.ContainsKey(key))
            {
                tipAgents.Add(key, new List<TipAgent>());
            }

            tipAgents[key].Add(agent);
        }

        /// <summary>
        /// 由 <see cref="TipAgent"/> 调用取消注册自身
        /// </summary>
        /// <param name="agent"></param>
        public void Unregister(TipAgent agent)
        {
            var key = agent.Category;
            if (tipAgents.ContainsKey(key))
            {
                tipAgents[key].Remove(agent);
            }
        }

        /// <summary>
        /// 由 <see cref="TipAgent"/> 调用添加Tip并检查队列是否可运行.
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="go"></param>
        public void QueueTip(string queueName, GameObject go)
        {
            if (!queuedTips.ContainsKey(queueName))
            {
                queuedTips.Add(queueName, new Queue<GameObject>());
            }

            // Update starts it when its turn comes, after ShowTip has recorded its id.
            queuedTips[queueName].Enqueue(go);
        }

        /// <summary>
        /// 由 <see cref="TipAgent"/> 调用发送Tip已经结束. 
        /// </summary>
        /// <param name="runningTip"></param>
        public void ProcessTipStopped(GameObject runningTip)
        {
            runningTipsId.TryGetValue(runningTip, out var tipID);
            runningTips.TryGetValue(tipID, out var list);
            runningTipsId.Remove(runningTip);
            // Removes destroyed entries found before the stopped instance, then removes that
            // instance and stops; entries after it are left.
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] == null)
                {
                    list.RemoveAt(i--);
                    continue;
                }

                if (list[i] == runningTip)
                {
                    list.RemoveAt(i--);
                    break;
                }
            }

            // Sent once for each stopped instance, even if other instances under the same id are
            // still listed.
            TipManager.NotifyTipDone(tipID);
        }

        /// <summary>
        /// 由 <see cref="TipManager"/> 发送CL_Tip时调用（当前Tip已经开始运行）
        /// </summary>
        /// <param name="category"></param>
        /// <param name="id"></param>
        private void ShowTip(string category, int id)
        {
            if (!tipAgents.TryGetValue(category, out var agents))
            {
                Common.Log.Info("Tip", "无法识别的 category {0}", category);
                return;
            }

            foreach (var agent in agents)
            {
                // Spawn returns null when a Single-mode agent is busy, and such results are not
                // recorded.
                var instance = agent.Spawn(id);
                if (instance != null)
                {
                    if (!runningTips.ContainsKey(id))
                    {
                        runningTips.Add(id, new List<GameObject>());
                    }

                    runningTips[id].Add(instance);
                    runningTipsId.Add(instance, id);
                }
            }
        }

        /// <summary>
        /// 给 <see cref="TipManager"/> 验证描述的时候用
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private bool ValidateTip(int id)
        {
            // Reports whether the id still has a live instance. Only leading destroyed entries are
            // pruned: [null, null, A] becomes [A] and returns true, while [null] removes the id
            // and returns false.
            if (!runningTips.TryGetValue(id, out var list))
            {
                return false;
            }

            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] != null)
                {
                    break;
                }

                list.RemoveAt(i--);
            }

            if (list.Count <= 0)
            {
                runningTips.Remove(id);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 执行队列
        /// </summary>
        /// <param name="queue"></param>
        private void RunQueue(Queue<GameObject> queue)
        {
            while (queue.Count > 0)
            {
                var tip = queue.Peek();
                // An active head is the tip now running, so the queue waits. Waiting instances are
                // inactive because the template and pooled instances are kept inactive.
                if (tip != null && tip.activeSelf)
                {
                    break;
                }

                if (tip == null)
                {
                    queue.Dequeue();
                    continue;
                }

                // A stopped tip is inactive and ProcessTipStopped has removed its id, so it is
                // dropped here and the next tip gets its turn.
                if (!runningTipsId.TryGetValue(tip, out var tipID))
                {
                    queue.Dequeue();
                    continue;
                }

                if (!tip.TryGetComponent<TipRuntimeInfo>(out var runtimeInfo))
                {
                    queue.Dequeue();
                    continue;
                }

                // Run activates the tip, so the next pass sees an active head and leaves the loop.
                runtimeInfo.Run(tipID);
            }
        }
    }
}
