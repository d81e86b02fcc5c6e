/*
 * Two server messages that write their contents into DBase when processed. The login reply stores
 * Rid under me/rid and ServerId under System/ServerId, and the time sync stores the server clock.
 * The Key numbers give each field's position in the MessagePack array.
 */
using Bloom.QuavoTra.Common;
using MessagePack;

namespace Bloom.QuavoTra.Gameplay
{
    [MessageName("login_ok")]
    [MessagePackObject(false)]
    public struct LoginOk : IAutoProcessMessage
    {
        [Key(0)]
        public string Rid;

        [Key(1)]
        public string ServerId;

        public void Process()
        {
            DBase.Instance.Set<string>(new[] { "me", "rid" }, Rid);
            DBase.Instance.Set<string>(new[] { "System", "ServerId" }, ServerId);
        }
    }

    [MessageName("sync_time")]
    [MessagePackObject(false)]
    public struct SyncServerTime : IAutoProcessMessage
    {
        [Key(0)]
        public double time;

        public void Process()
        {
            // Seconds are scaled to milliseconds, and the cast drops any fraction of a
            // millisecond. For example, 12.3456 becomes 12345.
            DBase.Instance.Set<long>(new[] { "System", "SyncTimeServer" }, (long)(time * 1000));
        }
    }
}
