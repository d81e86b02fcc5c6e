/*
 * Applies MessagePack-encoded updates to the DBase singleton's path-keyed store. ProcessSet walks
 * a nested map and builds the current key path in the static PathBuffer as it descends. Map keys
 * and array indices become path segments, and each leaf value is set at, or deleted from, the path
 * above it; in Set mode each array also gets a Count entry. ProcessLink reads a source path and a
 * destination path and links them in DBase, either once or once per element of an index list. Both
 * turn DBase's deferred publishing on, and PostFrameMessageProcessed turns it off, so calls must
 * not run concurrently or re-enter while PathBuffer is in use.
 */
using MessagePack;
using System;
using System.Buffers;
using System.Collections.Generic;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Gameplay
{
    public static class DBaseValue
    {
        /// <summary>
        /// Leaf readers write to DBase only in Set mode. In the other modes the value is still
        /// consumed from the reader, but nothing is stored and ReadArray writes no Count.
        /// </summary>
        private enum ReadMode
        {
            Set,
            Insert,
            Append,
        }

        /// <summary>
        /// PathBuffer[0..n) holds the key path of the value being read. Its 64 slots cap the depth,
        /// so deeper nesting throws IndexOutOfRangeException in ReadPath or ReadArray.
        /// </summary>
        private static readonly string[] PathBuffer = new string[64];
        /// <summary>
        /// Only the exception log in _ProcessSet reads this, so the logged path shows where
        /// decoding stopped.
        /// </summary>
        private static int PathBufferDepth = 0;

        public static void PostFrameMessageProcessed()
        {
            Singleton<DBase>.Instance.EnableDeferredPublish(false);
        }

        /// <summary>
        /// The prefix fills slots 0..n-1 and map keys start at slot n. For example, prefix
        /// ["player","bag"] with data {"gold":5} sets player.bag.gold to 5.
        /// </summary>
        public static void ProcessSet(Memory<byte> data, Memory<string> path)
        {
            // CopyTo throws for a prefix longer than 64 segments, and this call is outside
            // _ProcessSet's try block.
            path.CopyTo(PathBuffer);
            PathBufferDepth = path.Length;
            _ProcessSet(data, PathBufferDepth);
        }

        public static void ProcessSet(Memory<byte> data)
        {
            _ProcessSet(data, 0);
        }

        private static void _ProcessSet(Memory<byte> data, int bufferOffset)
        {
            // Every DBase write from this message happens with deferred publishing on, and it
            // stays on after return, including after an error.
            Singleton<DBase>.Instance.EnableDeferredPublish(true);
            try
            {
                var reader = new MessagePackReader(data);
                ReadMap(ref reader, bufferOffset, ReadMode.Set);
            }
            catch (Exception e)
            {
                // Writes made before the failure are not undone here; the log carries the
                // dot-joined path reached so far.
                Log.Exception(e, string.Join(".", new ReadOnlySpan<string>(PathBuffer, 0, PathBufferDepth).ToArray()));
            }
        }

        /// <summary>
        /// The payload is an array of [source path, destination path, optional third list, optional
        /// fourth list], and each path is an array of string or integer segments. The source fills
        /// slots 0..s-1, slot s is reserved for a per-element segment, and the destination starts
        /// at s+1. For example, source ["a","b"] and destination ["c"] give s = 2 and dst_start =
        /// 4.
        /// </summary>
        public static void ProcessLink(Memory<byte> data)
        {
            MessagePackReader reader = new MessagePackReader(data);
            int count = reader.ReadArrayHeader();
            // With fewer than two elements, both paths cannot be named, so every element is
            // skipped and nothing changes.
            if (count < 2)
            {
                for (int i = 0; i < count; ++i)
                    reader.Skip();
                return;
            }
            int count_src = -1;
            int count_dst = -1;
            int count_all;
            int src_start;
            int dst_start = 0;
            Memory<byte> data_src = data.Slice(0, 0);
            Memory<byte> data_dst = data.Slice(0, 0);

            count_all = reader.ReadArrayHeader();
            for (var i = 0; i < count_all; ++i)
            {
                ReadPath(ref reader, i);
            }
            src_start = count_all;

            count_all = reader.ReadArrayHeader();
            // After this loop the destination path length is dst_start - src_start - 1.
            dst_start = src_start + 1;
            for (var i = 0; i < count_all; ++i)
            {
                ReadPath(ref reader, dst_start++);
            }

            if (count > 2)
            {
                count_src = reader.ReadArrayHeader();
                // Only the list's position is kept here, as a slice that starts after its header.
                // Its entries are skipped now and re-read later through reader_src, or through
                // reader_dst for the fourth list.
                data_src = data.Slice((int)reader.Consumed);
                for (var i = 0; i < count_src; ++i)
                    reader.Skip();

                if (count > 3)
                {
                    count_dst = reader.ReadArrayHeader();
                    data_dst = data.Slice((int)reader.Consumed);
                    for (var i = 0; i < count_dst; ++i)
                        reader.Skip();
                }
            }

            Singleton<DBase>.Instance.EnableDeferredPublish(true);
            // With exactly two elements, the two paths are linked as they stand, with no
            // per-element slot and no Count.
            if (count_src < 0)
            {
                Singleton<DBase>.Instance.Link(new ReadOnlySpan<string>(PathBuffer, 0, src_start), new ReadOnlySpan<string>(PathBuffer, src_start + 1, dst_start - src_start - 1));
                return;
            }
            // Old entries under the source are cleared first: Count is read, then deleted, and
            // then each index 0..Count-1 is deleted. For example, a stored Count of 3 deletes
            // Count, 0, 1 and 2.
            PathBuffer[src_start] = "Count";
            PathBufferDepth = src_start + 1;
            if (Singleton<DBase>.Instance.Query<int>(new ReadOnlySpan<string>(PathBuffer, 0, src_start + 1), out var newSize))
            {
                Singleton<DBase>.Instance.Delete(new ReadOnlySpan<string>(PathBuffer, 0, src_start + 1));
                for (var i = 0; i < newSize; ++i)
                {
                    PathBufferDepth = src_start + 1;
                    PathBuffer[src_start] = Singleton<DBase>.Instance.GetIndexPathName(i);
                    Singleton<DBase>.Instance.Delete(new ReadOnlySpan<string>(PathBuffer, 0, src_start + 1));
                }
            }
            
            MessagePackReader reader_src = new MessagePackReader(data_src);
            // Source list only: element i links the source plus index name i to the destination
            // plus the list's i-th entry, which is written into slot dst_start. Count is then set
            // to the list length.
            if (count_src >= 0 && count_dst < 0)
            {
                for (var i = 0; i < count_src; ++i)
                {
                    PathBufferDepth = src_start + 1;
                    PathBuffer[src_start] = Singleton<DBase>.Instance.GetIndexPathName(i); 
                    ReadPath(ref reader_src, dst_start);
                    Singleton<DBase>.Instance.Link(new ReadOnlySpan<string>(PathBuffer, 0, src_start + 1), new ReadOnlySpan<string>(PathBuffer, src_start + 1, dst_start - src_start));
                }
                PathBufferDepth = src_start + 1;
                PathBuffer[src_start] = "Count";
                Singleton<DBase>.Instance.Set(new ReadOnlySpan<string>(PathBuffer, 0, src_start + 1), count_src);
            }
            else
            {
                // Both lists: the fourth list fills the source-side slot and the third list fills
                // the destination-side slot. Pairs run to the shorter length, so 5 and 3 entries
                // give 3 links, and this branch writes no Count.
                int cnt = Math.Min(count_dst, count_src);
                MessagePackReader reader_dst = new MessagePackReader(data_dst);
                for (int i = 0; i < cnt; ++i)
                {
                    ReadPath(ref reader_dst, src_start);
                    ReadPath(ref reader_src, dst_start);
                    Singleton<DBase>.Instance.Link(new ReadOnlySpan<string>(PathBuffer, 0, src_start + 1), new ReadOnlySpan<string>(PathBuffer, src_start + 1, dst_start - src_start));
                }
            }
        }

        /// <summary>
        /// idx is the path length of the value about to be read. Containers add segments at slot
        /// idx, and leaves store at PathBuffer[0..idx).
        /// </summary>
        private static void ReadElement(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            switch (reader.NextMessagePackType)
            {
                case MessagePackType.Array:
                    ReadArray(ref reader, idx, mode);
                    break;
                case MessagePackType.Map:
                    ReadMap(ref reader, idx, mode);
                    break;
                case MessagePackType.Boolean:
                    ReadBoolean(ref reader, idx, mode);
                    break;
                case MessagePackType.Float:
                    ReadSingle(ref reader, idx, mode);
                    break;
                case MessagePackType.Integer:
                    // Every integer is read as an int, so a value outside the int range makes
                    // ReadInt32 throw.
                    ReadInt32(ref reader, idx, mode);
                    break;
                case MessagePackType.String:
                    ReadString(ref reader, idx, mode);
                    break;
                case MessagePackType.Nil:
                    ReadNil(ref reader, idx, mode);
                    break;
                case MessagePackType.Binary:
                    ReadBytes(ref reader, idx, mode);
                    break;
            }
        }

        private static void ReadArray(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            // Each element's index name goes into slot idx and is overwritten for the next
            // element.
            int count = reader.ReadArrayHeader();
            for (var i = 0; i < count; ++i)
            {
                PathBufferDepth = idx + 1;
                PathBuffer[idx] = Singleton<DBase>.Instance.GetIndexPathName(i);
                ReadElement(ref reader, idx + 1, mode);
            }
            // In Set mode indices past the new length are deleted, last first so Delete's list
            // shift moves nothing, e.g. old Count 5 and new 3 deletes indices 4 and 3, then Count
            // is written.
            if (mode == ReadMode.Set)
            {
                PathBufferDepth = idx + 1;
                PathBuffer[idx] = "Count";
                var path = new ReadOnlySpan<string>(PathBuffer, 0, idx + 1);
                if (Singleton<DBase>.Instance.Query<int>(path, out var oldSize))
                {
                    if (oldSize > count)
                    {
                        for (var i = oldSize - 1; i >= count; --i)
                        {
                            PathBuffer[idx] = Singleton<DBase>.Instance.GetIndexPathName(i);
                            Singleton<DBase>.Instance.Delete(path);
                        }
                        PathBuffer[idx] = "Count";
                    }
                }
                // Count is written even for an empty array, so an empty array deletes all old
                // indices and leaves Count = 0.
                Singleton<DBase>.Instance.Set(path, count);
            }
        }

        private static void ReadMap(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            int count = reader.ReadMapHeader();
            for (var i = 0; i < count; ++i)
            {
                ReadPath(ref reader, idx);
                ReadElement(ref reader, idx + 1, mode);
            }
        }

        /// <summary>
        /// Sets the depth to idx + 1. An integer key is turned into a name through GetPathName, and
        /// any other key is read as a string.
        /// </summary>
        private static void ReadPath(ref MessagePackReader reader, int idx)
        {
            PathBufferDepth = idx + 1;
            if (reader.NextMessagePackType == MessagePackType.Integer)
            {
                PathBuffer[idx] = Singleton<DBase>.Instance.GetPathName(reader.ReadInt32());
            }
            else
            {
                PathBuffer[idx] = reader.ReadString();
            }
        }

        private static void ReadBoolean(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            bool v = reader.ReadBoolean();
            // PathBuffer[idx-1] already holds this value's own key or index, so the span ends
            // there.
            ReadOnlySpan<string> path = new ReadOnlySpan<string>(PathBuffer, 0, idx);
            if (mode == ReadMode.Set)
            {
                Singleton<DBase>.Instance.Set(path, v);
            }
        }

        private static void ReadSingle(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            float v = reader.ReadSingle();
            ReadOnlySpan<string> path = new ReadOnlySpan<string>(PathBuffer, 0, idx);
            if (mode == ReadMode.Set)
            {
                Singleton<DBase>.Instance.Set(path, v);
            }
        }

        private static void ReadInt32(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            int v = reader.ReadInt32();
            ReadOnlySpan<string> path = new ReadOnlySpan<string>(PathBuffer, 0, idx);
            if (mode == ReadMode.Set)
            {
                Singleton<DBase>.Instance.Set(path, v);
            }
        }

        private static void ReadString(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            string v = reader.ReadString();
            ReadOnlySpan<string> path = new ReadOnlySpan<string>(PathBuffer, 0, idx);
            if (mode == ReadMode.Set)
            {
                if (v == null)
                    Singleton<DBase>.Instance.Delete(path);
                else
                    Singleton<DBase>.Instance.Set(path, v);
            }
        }

        private static void ReadNil(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            reader.ReadNil();
            ReadOnlySpan<string> path = new ReadOnlySpan<string>(PathBuffer, 0, idx);
            if (mode == ReadMode.Set)
            {
                Singleton<DBase>.Instance.Delete(path);
            }
        }

        private static void ReadBytes(ref MessagePackReader reader, int idx, ReadMode mode)
        {
            var v = reader.ReadBytes();
            // A nil binary stores nothing; otherwise the bytes are copied into a new array before
            // Set.
            if (v == null)
                return;
            var bytes = ((ReadOnlySequence<byte>)v).ToArray();
            ReadOnlySpan<string> path = new ReadOnlySpan<string>(PathBuffer, 0, idx);
            if (mode == ReadMode.Set)
            {
                Singleton<DBase>.Instance.Set<byte[]>(path, bytes);
            }
        }
    }
}
