/*
 * Lends slices of two fixed 128-element static arrays per element type, in stack-like order. Take
 * allocates at the end of the current list and switches to the other list when the remaining space
 * is too small. Slices taken from list2 are recorded in segmentInList2, so Return can tell which
 * list to free into. DisposableArray pairs one Take with one Return and exposes the slice as Span
 * and Memory.
 */
using System;
using System.Collections.Generic;

namespace Bloom.QuavoTra.Common
{

    /// <summary>
    /// Span<typeparamref name="T" /> 指向的内存必须是连续的，而 Array.Pool 会移去不再使用的内存块，
    /// 因此 Span/Memory 不能直接指向指向从 Array.Pool 获取内存。使用这个类来代替：先 Alloc 数组，
    /// 再将它们的段转换为 Span/Memory。Span/Memory 使用完毕之后，再把这个数组段返回给 TempArrayPool。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static class TempArrayPool<T>
    {
        /// <summary>
        /// A bump allocator over its own data array. Alloc appends at End, and End moves back
        /// only when the newest segment is freed.
        /// </summary>
        struct AllocList
        {
            /// <summary>
            /// Each record is a handed-out segment paired with its count, in allocation order.
            /// </summary>
            List<KeyValuePair<ArraySegment<T>, int>> records;
            T[] data;
            public int Start;//public for debug
            public int End;

            public int Length => End - Start;

            /// <summary>
            /// No bounds check is made here. The ArraySegment constructor throws when End plus
            /// count exceeds the array length.
            /// </summary>
            public ArraySegment<T> Alloc(int count)
            {
                ArraySegment<T> range = new ArraySegment<T>(data, End, count);
                records.Add(new KeyValuePair<ArraySegment<T>, int>(range, count));
                End += count;
                return range;
            }

            /// <summary>
            /// Searches newest-first, because frees are expected in reverse allocation order.
            /// </summary>
            public void Free(ArraySegment<T> segment)
            {
                int count = records.Count;
                int i = count - 1;
                //先不用二分查找了，直接倒着遍历：后分配的数据会先被释放
                for (; i >= 0; i--)
                {
                    var e = records[i];
                    if (e.Key.Equals(segment))
                    {
                        break;
                    }
                }
                //移除这段内存
                records.RemoveAt(i);
                //如果这段内存处在末尾，End 前移
                if (i == count - 1)
                {
                    // With A at 0..10 and B at 10..30, freeing B moves End from 30 to 10. Freeing
                    // A first moves Start to 10 and leaves End at 30.
                    End -= segment.Count;
                }
                //这段内存处在数组最开始，需要重新设置 Start
                if (i == 0)
                {
                    if (records.Count > 0)
                    {
                        Start = records[0].Key.Offset;
                    }
                    // Once nothing is outstanding, both marks reset to zero, so the whole array is
                    // reusable.
                    if (records.Count <= 0 || Start == End)
                    {
                        Start = 0;
                        End = 0;
                    }
                }
            }

            public AllocList(int capacity)
            {
                this.records = new List<KeyValuePair<ArraySegment<T>, int>>(capacity);
                this.data = new T[SIZE];
                this.Start = 0;
                this.End = 0;
            }
        }
        /// <summary>
        /// One 128-element buffer per T for each of the two lists.
        /// </summary>
        const int SIZE = 128;
        //两块数据，第二块可能可能有也可能没有
        static AllocList list1 = new AllocList(2);
        /// <summary>
        /// Each list owns its own 128-element array.
        /// </summary>
        static AllocList list2 = new AllocList(2);
        //使用哪一块数据的标志
        static bool usingList2 = false;
        //内存段 - 使用的第二块数据 的对应关系
        static List<ArraySegment<T>> segmentInList2 = new List<ArraySegment<T>>();
        /// <summary>
        /// Trace: list1.End is 120 and count is 16. Only 8 slots remain, so later takes go to list2
        /// until list2 runs short and switches back.
        /// </summary>
        public static ArraySegment<T> Take(int count)
        {
            if (usingList2)
            {
                if (SIZE - list2.End < count)
                {
                    usingList2 = false;
                }
            }
            else
            {
                if (SIZE - list1.End < count)
                {
                    usingList2 = true;
                }
            }

            if (usingList2)
            {
                var segment = list2.Alloc(count);
                segmentInList2.Add(segment);
                return segment;
            }
            else
            {
                return list1.Alloc(count);
            }
        }

        public static void Return(ArraySegment<T> segment)
        {
            // Segments compare equal by array, offset and count, so only the exact segment handed
            // out is recognised.
            int index = segmentInList2.IndexOf(segment);
            if (index >= 0)
            {
                segmentInList2.RemoveAt(index);
                list2.Free(segment);
            }
            else
            {
                list1.Free(segment);
            }
        }
    }

    /// <summary>
    /// <para>使用方法：</para>
    /// <para>using (new DisposableArray&lt;T&gt;(count)) </para>
    /// <para>{</para>
    /// <para> //代码段</para>
    /// <para>}</para>
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public ref struct DisposableArray<T>
    {
        ArraySegment<T> Segment;
        /// <summary>
        /// The Span is rebuilt from the segment on each access.
        /// </summary>
        public Span<T> Span => new Span<T>(Segment.Array, Segment.Offset, Segment.Count);
        public Memory<T> Memory { get; private set; }

        public void Dispose()
        {
            // Returns the slice to the pool, so Span and Memory must not be used after disposal.
            TempArrayPool<T>.Return(Segment);
        }

        public DisposableArray(int count)
        {
            Segment = TempArrayPool<T>.Take(count);
            Memory = new Memory<T>(Segment.Array, Segment.Offset, Segment.Count);
        }
    }

}
