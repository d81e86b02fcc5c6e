/*
 * Applies one field update from an array of [rid, prop, sub, value] to an existing
 * IUpdatableObject. A scalar value sets field prop with key sub, or sets field sub with an empty
 * key when prop is nil. A map value clears field group sub and then sets each of its entries.
 */
using MessagePack;
using System;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public static class FieldUpdate
    {
        public static void Process(Memory<byte> data)
        {
            MessagePackReader reader = new MessagePackReader(data);
            reader.ReadArrayHeader();
            var rid = reader.ReadString();
            IUpdatableObject obj = Singleton<EntityManager>.Instance.GetObjectByRID(rid) as IUpdatableObject;
            if (obj == null)
            {
                Log.Warning("EntityInit", "Try to init a not updatable object: {0}", rid);
                return;
            }
            var prop = reader.ReadString();
            var sub = reader.ReadString();
            if (reader.NextMessagePackType != MessagePackType.Map)
            {
                // For example, ["r1","stats","atk",7] sets stats/atk to 7, and ["r1",nil,"hp",7]
                // sets hp with key "".
                obj.SetField(prop ?? sub, string.IsNullOrEmpty(prop) ? string.Empty : sub, ref reader);
                return;
            }
            obj.ClearField(sub);
            int subCnt = reader.ReadMapHeader();
            for (int j = 0; j < subCnt; ++j)
            {
                var subkey = reader.ReadString();
                obj.SetField(sub, subkey, ref reader);
            }
        }
    }
}
