/*
 * Lets any thread queue actions to run on the thread that called InitOnMainThread, whenever that
 * thread calls UpdateOnMain. InitOnMainThread must run first. It records the thread id, creates
 * the queue and subscribes ActionOnMainProc to updateOnMain, so each update drains the queue
 * alongside any registered callbacks. The drain copies the queue into a reusable buffer under the
 * lock, runs the actions outside it, and repeats until the queue is empty.
 */
using System;
using System.Collections;
using System.Threading;

namespace Bloom.QuavoTra.Common
{
    public class ThreadManager : Singleton<ThreadManager>
    {
        int mainThreadId;

        Queue actionOnMainQueue;
        Action[] actionOnMainQueueDup;

        event Action updateOnMain;

        public bool IsMainThread
        {
            get
            {
                // A pool or background thread is not treated as main even if its id matches.
                if (Thread.CurrentThread.IsThreadPoolThread
                 || Thread.CurrentThread.IsBackground
                 || Thread.CurrentThread.ManagedThreadId != mainThreadId)
                {
                    return false;
                }
                return true;
            }
        }

        public void InitOnMainThread()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // The explicit locks in EnqueueOnMainThread and ActionOnMainProc use this synchronized
            // wrapper as their monitor.
            actionOnMainQueue = Queue.Synchronized(new Queue(128));//默认容量128，并发模式
            actionOnMainQueueDup = new Action[16];                 //默认容量16
            updateOnMain += ActionOnMainProc;
        }

        public void RegisterUpdateOnMain(Action update)
        {
            updateOnMain += update;
        }

        public void UnregisterUpdateFromMain(Action update)
        {
            updateOnMain -= update;
        }

        /// <summary>
        /// 在主线程中执行一个 Action
        /// </summary>
        /// <param name="action"></param>
        public void EnqueueOnMainThread(Action action)
        {
            lock (actionOnMainQueue)
            {
                actionOnMainQueue.Enqueue(action);
            }
        }

        public void UpdateOnMain()
        {
            // Runs ActionOnMainProc and every registered update in subscription order.
            updateOnMain();
        }

        void ActionOnMainProc()
        {
            if (actionOnMainQueue == null) return;
            // Actions enqueued while a batch runs are picked up by the next loop pass in the same
            // update.
            while (true)
            {
                int queueCount;
                lock (actionOnMainQueue)
                {
                    if (actionOnMainQueue == null) break;
                    if (actionOnMainQueue.Count <= 0) break;
                    int queueCapacity = actionOnMainQueueDup.Length;
                    // The buffer doubles until it fits. With length 16 and 40 queued, 16 goes to
                    // 32 and then 64.
                    while (queueCapacity < actionOnMainQueue.Count)
                    {
                        queueCapacity *= 2;
                    }

                    if (actionOnMainQueueDup.Length < queueCapacity)
                    {
                        actionOnMainQueueDup = new Action[queueCapacity];
                    }
                    else
                    {
                        // Stale entries from the last batch are wiped, so the null check below
                        // marks the end of the current batch.
                        Array.Clear(actionOnMainQueueDup, 0, queueCapacity);
                    }
                    //从队列拷贝到中间数组，防止在中间数组执行的时候又有新的action来了
                    actionOnMainQueue.CopyTo(actionOnMainQueueDup, 0);
                    actionOnMainQueue.Clear();
                }
                // The whole buffer is walked, and the first null stops the batch.
                queueCount = actionOnMainQueueDup.Length;
                for (int i = 0; i < queueCount; i++)
                {
                    try
                    {
                        var action = actionOnMainQueueDup[i];
                        
                        //如果得到 null，那么数组中的后面都是 null
                        if (action == null)
                        {
                            break;
                        }
                        //执行 action
                        action();
                    }
                    catch (Exception e)
                    {
                        // A failing action is logged and the remaining actions still run.
                        Log.Exception(e, "Execute action in mainUpdateActionQueue exception");
                    }
                }
            }
        }
    }
}
