/*
 * Creates or refreshes an entity from a MessagePack array of [rid, classId, property map]. If no
 * entity has that RID, a second reader pre-scans the map for owner_rid, and the entity is then
 * created through EntityManager. The main reader stays at the first property during this scan.
 * Each property then goes to SetField: a map value sets one field per sub-key, and any other value
 * sets the field with an empty key. FinishInit runs after the last property.
 */
using MessagePack;
using System;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public static class EntityInit
    {
        public static void Process(Memory<byte> data)
        {
            MessagePackReader reader = new MessagePackReader(data);
            reader.ReadArrayHeader();
            var rid = reader.ReadString();
            int classId = reader.ReadInt32();
            int propCnt = reader.ReadMapHeader();
            string ownerRid = string.Empty;
            EntityObject obj = Singleton<EntityManager>.Instance.GetObjectByRID(rid);
            if (obj == null)
            {
                // readerCopy starts where the main reader stands, so the scan can stop early at
                // owner_rid without moving it. If there is no owner_rid, ownerRid stays empty.
                MessagePackReader readerCopy = new MessagePackReader(data.Slice((int)reader.Consumed));
                for (int i = 0; i < propCnt; ++i)
                {
                    var prop = readerCopy.ReadString();
                    if (prop == "owner_rid")
                    {
                        ownerRid = readerCopy.ReadString();
                        break;
                    }
                    readerCopy.Skip();
                }
                obj = Singleton<EntityManager>.Instance.CreateEntity(classId, rid, ownerRid);
            }
            // A null result here means CreateEntity produced nothing for this classId.
            if (obj == null)
            {
                Log.Warning("EntityInit", "Unknown entity class_id {0}, init entity failed", classId);
                return;
            }
            // An entity that is not an IUpdatableObject gets no properties and no FinishInit call.
            if (obj is IUpdatableObject uo)
            {
                for (int i = 0; i < propCnt; ++i)
                {
                    var prop = reader.ReadString();
                    if (reader.NextMessagePackType == MessagePackType.Map)
                    {
                        int subCnt = reader.ReadMapHeader();
                        for (int j = 0; j < subCnt; ++j)
                        {
                            var sub = reader.ReadString();
                            uo.SetField(prop, sub, ref reader);
                        }
                    }
                    else
                    {
                        uo.SetField(prop, string.Empty, ref reader);
                    }
                }
                uo.FinishInit();
                return;
            }
            Log.Warning("EntityInit", "Init entity(ClassID: {0}, RID:{1}) failed, it isn't an IUpdatableObject", classId, obj.RID);
        }
    }
}
