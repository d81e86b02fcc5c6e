/*
 * A static pool of reusable tweens with one queue per closed type T. GetTween reuses a queued
 * tween or creates a new one, and ReturnTween puts a tween back for later use.
 */
using System;
using System.Collections.Generic;
using TinyTween;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    public static class TweenPool<T> where T : struct
    {
        private static Queue<ITween> sTweenPool = new Queue<ITween>(2);
        
        public static Tween<T> GetTween()
        {
            // An empty queue gets one new tween. Only int and float are handled, and any other T
            // throws NotImplementedException.
            if (sTweenPool.Count <= 0)
            {
                var type = typeof(T);
                if (type == typeof(int))
                {
                    sTweenPool.Enqueue(new IntTween());
                }
                else if (type == typeof(float))
                {
                    sTweenPool.Enqueue(new FloatTween());
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            return (Tween<T>)sTweenPool.Dequeue();
        }
        
        public static void ReturnTween(Tween<T> tween)
        {
            sTweenPool.Enqueue(tween);
        }
    }
}
