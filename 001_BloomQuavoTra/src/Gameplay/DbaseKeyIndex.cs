/*
 * Reads a MessagePack array of strings and passes each one, in order, to DBase.AddPathName.
 */
using MessagePack;
using System;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public static class DbaseKeyIndex
    {
        public static void Process(Memory<byte> data)
        {
            MessagePackReader reader = new MessagePackReader(data);
            int count = reader.ReadArrayHeader();
            for (int i = 0; i < count; ++i)
            {
                Singleton<DBase>.Instance.AddPathName(reader.ReadString());
            }
        }
    }
}
