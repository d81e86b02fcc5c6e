/*
 * Reports whether a type, any type in its base chain, or any of its interfaces (for interface
 * definitions only) is a constructed form of a given generic definition. It also returns that
 * form's type arguments, so List<int> checked against IEnumerable<> matches through
 * IEnumerable<int> and yields [int].
 */
using System;
using System.Linq;

namespace Bloom.QuavoTra.Common
{
    /// <summary>
    /// 泛型相关的扩展方法类
    /// </summary>
    public static class GenericExt
    {
        /// <summary>
        /// 获取类型的泛型定义
        /// </summary>
        /// <param name="t">类型</param>
        /// <param name="genericDefinition">要检测是否是类型的泛型定义</param>
        /// <returns>是否是类型的泛型定义</returns>
        public static bool IsGenericTypeOf(this Type t, Type genericDefinition)
        {
            Type[] genericParameters = null;
            return IsGenericTypeOf(t, genericDefinition, out genericParameters);
        }

        /// <summary>
        /// 获取类型的泛型定义
        /// </summary>
        /// <param name="t">类型</param>
        /// <param name="genericDefinition">要检测是否是类型的泛型定义</param>
        /// <param name="genericParameters">类型相对泛型定义的参数</param>
        /// <returns>是否是类型的泛型定义</returns>
        public static bool IsGenericTypeOf(this Type t, Type genericDefinition, out Type[] genericParameters)
        {
            // A non-match still returns an empty array rather than null.
            genericParameters = new Type[0];
            if (!genericDefinition.IsGenericType)
            {
                return false;
            }
            // Both sides are reduced to their generic definitions, so the second argument may be
            // open or closed.
            bool isMatch = t.IsGenericType && t.GetGenericTypeDefinition() == genericDefinition.GetGenericTypeDefinition();
            if (!isMatch && t.BaseType != null)
            {
                // Walks up the base chain. On a match, the arguments come from the ancestor that
                // matched.
                isMatch = IsGenericTypeOf(t.BaseType, genericDefinition, out genericParameters);
            }
            if (!isMatch && genericDefinition.IsInterface && t.GetInterfaces().Any())
            {
                foreach (Type interfaceType in t.GetInterfaces())
                {
                    if (IsGenericTypeOf(interfaceType, genericDefinition, out genericParameters))
                    {
                        isMatch = true;
                        break;
                    }
                }
            }
            // Only a direct match leaves the array empty, so the arguments are taken from t
            // itself.
            if (isMatch && !genericParameters.Any())
            {
                genericParameters = t.GetGenericArguments();
            }
            return isMatch;
        }
    }
}
