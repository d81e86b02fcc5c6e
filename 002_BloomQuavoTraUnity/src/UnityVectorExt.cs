/*
 * Extension methods converting between Unity vector types, plus a NaN check for Vector3.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    public static class UnityVectorExt
    {
        public static Vector3 ToVector3(this Vector2Int vector2Int)
        {
            var result = Vector3.zero;
            result.x = vector2Int.x;
            result.y = vector2Int.y;
            return result;
        }
        public static Vector2Int ToVector2Int(this Vector2 vector2)
        {
            var result = Vector2Int.zero;
            // Casting truncates toward zero: (1.9, -1.9) becomes (1, -1).
            result.x = (int)vector2.x;
            result.y = (int)vector2.y;
            return result;
        }
        public static bool IsValid(this Vector3 vector)
        {
            // Any NaN component makes the sum NaN, and so do opposite infinities, while a single
            // infinity passes.
            return (!float.IsNaN(vector.x + vector.y + vector.z));
        }

        public static Vector3 ToVector3(this Vector2 vector)
        {
            // Uses the implicit conversion, so z becomes 0.
            return vector;
        }
    }
}
