/*
 * Extension methods that call an Action or Func delegate of up to four arguments without letting
 * it fail the caller. A null delegate does nothing, and a Func then returns default(TResult). An
 * exception thrown by the delegate is caught, passed to Log.Exception with a message naming the
 * overload, and not rethrown. Other code uses this to run timeouts, tip listeners and registered
 * operations, where one failing callback must not stop the caller's own work.
 */
using System;

namespace Bloom.QuavoTra.Common
{
    public static class ActionExt
    {
        #region Action

        /// <summary>
        /// Null is checked first, so callers may pass an unset event or callback field directly.
        /// For a multicast delegate the try covers the whole invocation list, so if one target
        /// throws, the targets after it in that list are not called.
        /// </summary>
        public static void SafeInvoke(this Action action)
        {
            if (null == action)
                return;
            try
            {
                action();
            }
            catch (Exception e)
            {
                // The exception is logged here, inside the catch, so it never reaches the caller.
                Log.Exception(e, "SafeInvoke() Exception");
            }
        }

        /// <summary>
        /// Same pattern as the parameterless overload, with the argument passed straight through.
        /// The overloads for 2, 3 and 4 arguments below differ only in how many arguments they
        /// take.
        /// </summary>
        public static void SafeInvoke<T>(this Action<T> action, T t)
        {
            if (null == action)
                return;
            try
            {
                action(t);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T>() Exception");
            }
        }

        public static void SafeInvoke<T1, T2>(this Action<T1, T2> action, T1 t1, T2 t2)
        {
            if (null == action)
                return;
            try
            {
                action(t1, t2);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T1, T2>() Exception");
            }
        }

        public static void SafeInvoke<T1, T2, T3>(this Action<T1, T2, T3> action, T1 t1, T2 t2, T3 t3)
        {
            if (null == action)
                return;
            try
            {
                action(t1, t2, t3);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T1, T2, T3>() Exception");
            }
        }

        public static void SafeInvoke<T1, T2, T3, T4>(this Action<T1, T2, T3, T4> action, T1 t1, T2 t2, T3 t3, T4 t4)
        {
            if (null == action)
                return;
            try
            {
                action(t1, t2, t3, t4);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T1, T2, T3, T4>() Exception");
            }
        }

        #endregion
#region Func
        public static TResult SafeInvoke<TResult>(this Func<TResult> func) {
            // The result starts as default(TResult), so both the null-delegate path and the
            // exception path return it: 0 for an int result, null for a reference type or a Task.
            var result = default(TResult);
            if (null == func)
                return result;
            try
            {
                // Assigned only when the call returns normally; if the call throws, result keeps
                // its default value.
                result = func();
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<TResult>() Exception");
            }

            return result;
        }

        public static TResult SafeInvoke<T1, TResult>(this Func<T1, TResult> func, T1 t1) {
            var result = default(TResult);
            if (null == func)
                return result;
            try
            {
                result = func(t1);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T1, TResult>() Exception");
            }

            return result;
        }

        public static TResult SafeInvoke<T1, T2, TResult>(this Func<T1, T2, TResult> func, T1 t1, T2 t2) {
            var result = default(TResult);
            if (null == func)
                return result;
            try
            {
                result = func(t1, t2);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T1, T2, TResult>() Exception");
            }

            return result;
        }

        public static TResult SafeInvoke<T1, T2, T3, TResult>(this Func<T1, T2, T3, TResult> func, T1 t1, T2 t2, T3 t3) {
            var result = default(TResult);
            if (null == func)
                return result;
            try
            {
                result = func(t1, t2, t3);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T1, T2, T3, TResult>() Exception");
            }

            return result;
        }

        public static TResult SafeInvoke<T1, T2, T3, T4, TResult>(this Func<T1, T2, T3, T4, TResult> func, T1 t1, T2 t2, T3 t3, T4 t4) {
            var result = default(TResult);
            if (null == func)
                return result;
            try
            {
                result = func(t1, t2, t3, t4);
            }
            catch (Exception e)
            {
                Log.Exception(e, "SafeInvoke<T1, T2, T3, T4, TResult>() Exception");
            }

            return result;
        }
        #endregion
    }
}
