/*
 * A message read from a MessagePack array of [class id, RID, reason]; Process drops the entity
 * with that RID through EntityManager.
 */
using MessagePack;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    [MessageName("drop"), MessagePackObject(false)]
    public struct DropEntity : IAutoProcessMessage
    {
        [Key(0)]
        public int ClassID;
        [Key(1)]
        public string RID;
        [Key(2)]
        public string Reason;

        public void Process()
        {
            Singleton<EntityManager>.Instance.Drop(RID);
        }
    }
}
