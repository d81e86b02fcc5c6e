/*
 * Resolves a host name to one IP address and reports it through a callback plus the shared
 * LastResolvedIPAddress property. A literal IP address completes at once on the calling thread.
 * Other names go through Dns.BeginGetHostAddresses, whose completion queues its result and hands
 * the drain to the main thread. DoEndGetHostAddresses then finishes each queued lookup, keeping
 * the first address, or null on failure or an empty answer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Network
{
    public static class DNS
    {
        /// <summary>
        /// Finished lookups waiting for the main thread; it is locked because the async completion
        /// adds to it from another thread.
        /// </summary>
        static readonly List<IAsyncResult> resolvedDNS = new List<IAsyncResult>(3);

        /// <summary>
        /// Overwritten before each callback runs, so a callback must read it before another lookup
        /// reports.
        /// </summary>
        public static IPAddress LastResolvedIPAddress { get; private set; }

        /// <summary>
        /// 将域名解析为IP地址（异步调用）。
        /// </summary>
        public static void ResolveHost(string host, Action callback)
        {
            try
            {
                DoResolve(host, callback);
            }
            catch(Exception ex)
            {
                Log.Exception(ex, "解析地址[host: {0}]失败！", host);
                DoCallback(null, callback);
            }
        }

        private static void DoCallback(IPAddress result, Action callback)
        {
            LastResolvedIPAddress = result;
            callback.SafeInvoke();
        }

        private static void DoResolve(string host, Action callback)
        {
            IPAddress result;
            if (!IPAddress.TryParse(host, out result))
            {
                // The caller's callback travels as the async state and is recovered in
                // DoEndGetHostAddresses.
                Dns.BeginGetHostAddresses(host, GetHostEntryCallback, callback);
                return;
            }

            DoCallback(result, callback);
        }

        private static void DoEndGetHostAddresses()
        {
            List<IAsyncResult> cache = null;

            lock (resolvedDNS)
            {
                // Copies and clears under the lock, then runs the callbacks outside it, so
                // completions are not blocked; a later queued drain may find the list empty and do
                // nothing.
                cache = new List<IAsyncResult>(resolvedDNS);
                resolvedDNS.Clear();
            }

            for (int i = 0; i < cache.Count; i++)
            {
                var ar = cache[i];
                var callback = ar.AsyncState as Action;
                try
                {
                    var addresses = Dns.EndGetHostAddresses(ar);
                    DoCallback(addresses.Length > 0 ? addresses[0] : null, callback);
                }
                catch (Exception e)
                {
                    Log.Exception(e, "得到解析结果异常");
                    DoCallback(null, callback);
                }
            }
        }

        private static void GetHostEntryCallback(IAsyncResult ar)
        {
            lock (resolvedDNS)
            {
                resolvedDNS.Add(ar);
            }
            // 解析完成
            ThreadManager.Instance.EnqueueOnMainThread(DoEndGetHostAddresses);
        }
    }
}
