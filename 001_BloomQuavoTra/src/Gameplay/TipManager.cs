/*
 * Tips are numbered entries stored in DBase under Tip/<index path name>, each with a _code_ field
 * holding its category. They are created either from a server 'show_tip_code' message or locally
 * by New. A new tip takes the lowest id that is free or that no validation function still claims,
 * and freeing an id deletes its DBase data. Once stored, a tip is announced first to its
 * category's subscribers and then to the OnTip listeners.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public static class TipManager
    {
        private static readonly Dictionary<string, List<Action<string, int>>> callbacks
            = new Dictionary<string, List<Action<string, int>>>();
        private static readonly List<Func<int, bool>> validateList = new List<Func<int, bool>>();
        private static readonly List<int> TipIds = new List<int>();
        /// <summary>
        /// Reused path buffer: [0] is fixed, [1] holds the tip's index path name and [2] holds a
        /// field key. Callers use either the first two entries or all three, and every use
        /// overwrites the contents.
        /// </summary>
        private static readonly string[] TipPathArr = new[] { "Tip", null, null };

        public static void SubscribeTip(string category, Action<string, int> callback)
        {
            if (!callbacks.TryGetValue(category, out var list))
            {
                list = new List<Action<string, int>>();
                callbacks.Add(category, list);
            }

            list.Add(callback);
        }

        public static void UnsubscribeTip(string category, Action<string, int> callback)
        {
            if (!callbacks.TryGetValue(category, out var list))
                return;
            list.Remove(callback);
        }

        /// <summary>
        /// Listeners added here receive every tip, and their validations decide which ids stay
        /// reserved.
        /// </summary>
        public static void OnTip(Action<string, int> callback, Func<int, bool> validation)
        {
            onTip += callback;
            validateList.Add(validation);
        }

        /// <summary>
        /// Layout: [category, values...]. An id is reserved even when no values follow. The values
        /// are stored only when they are present and DBase has an index path name for the id.
        /// </summary>
        public static void Process(Memory<byte> data)
        {
            var reader = new MessagePack.MessagePackReader(data);
            reader.ReadArrayHeader();
            string category = reader.ReadString();
            int id = GetValidTipId();
            if (!reader.End && DBase.Instance.TryGetIndexPathName(id, out var idPath))
            {
                TipPathArr[1] = idPath;
                // ProcessSet receives the path Tip/<path>, so the server's values land under this
                // tip.
                DBaseValue.ProcessSet(data.Slice((int)reader.Consumed), new Memory<string>(TipPathArr, 0, 2));
                TipPathArr[2] = "_code_";
                DBase.Instance.Set<string>(TipPathArr, category);
            }

            FireTip(category, id);
        }

        /// <summary>
        /// args are read as key, value pairs. For example, New("cat", "count", 3, "name", "x")
        /// stores int 3 under count and string x under name. A pair whose key is not a string or
        /// whose value is null is skipped.
        /// </summary>
        public static void New(string category, params object[] args)
        {
            int id = GetValidTipId();
            TipPathArr[1] = DBase.Instance.GetIndexPathName(id);
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] is string key && args[i + 1] != null)
                {
                    TipPathArr[2] = key;
                    // Each value is stored under its own type, as a server tip's values are.
                    switch (args[i + 1])
                    {
                        case string value: DBase.Instance.Set<string>(TipPathArr, value); break;
                        case int value: DBase.Instance.Set<int>(TipPathArr, value); break;
                        case long value: DBase.Instance.Set<long>(TipPathArr, value); break;
                        case float value: DBase.Instance.Set<float>(TipPathArr, value); break;
                        case double value: DBase.Instance.Set<double>(TipPathArr, value); break;
                        case bool value: DBase.Instance.Set<bool>(TipPathArr, value); break;
                        default: DBase.Instance.Set<object>(TipPathArr, args[i + 1]); break;
                    }
                }
            }

            TipPathArr[2] = "_code_";
            DBase.Instance.Set<string>(TipPathArr, category);
            FireTip(category, id);
        }

        /// <summary>
        /// Frees the id if no validation still claims it.
        /// </summary>
        public static void NotifyTipDone(int id)
        {
            ValidateTipId(id);
        }

        private static void FireTip(string category, int id)
        {
            if (callbacks.TryGetValue(category, out var list))
            {
                // A copy, so a listener may subscribe or unsubscribe while the category fires.
                foreach (var callback in list.ToArray())
                    callback.SafeInvoke(category, id);
            }

            onTip?.SafeInvoke(category, id);
        }

        /// <summary>
        /// Returns true as soon as any validation claims the id, which leaves it reserved.
        /// Otherwise it removes the id, deletes its DBase subtree and returns false. With no
        /// validations registered, every check frees the id.
        /// </summary>
        private static bool ValidateTipId(int id)
        {
            foreach (var validation in validateList)
                if (validation(id))
                    return true;
            TipIds.Remove(id);
            TipPathArr[1] = DBase.Instance.GetIndexPathName(id);
            DBase.Instance.Delete(new ReadOnlySpan<string>(TipPathArr, 0, 2));
            return false;
        }

        /// <summary>
        /// Tries ids from 0 upward. An id not in TipIds ends the loop at once; an id in TipIds ends
        /// it only if ValidateTipId frees it. Example: TipIds holds 0 and 1 and a validation claims
        /// only 0, so 0 is skipped, while 1 is freed, deleted, reserved again and returned.
        /// </summary>
        private static int GetValidTipId()
        {
            int id = 0;
            while (TipIds.Contains(id) && ValidateTipId(id))
                ++id;
            TipIds.Add(id);
            return id;
        }

        private static event Action<string, int> onTip;
    }
}
