using UnityEngine;

namespace Bloom.QuavoTra.Unity
{
    /// <summary>
    /// RectTransform 的扩展
    /// </summary>
    public static class RectTransformExt
    {
        /// <summary>
        /// One buffer shared by both methods to avoid allocating per call; results are copied out
        /// before returning.
        /// </summary>
        private static Vector3[] fourCornersArray = new Vector3[4];

        /// <summary>
        /// 获取世界坐标系下四个角的坐标
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="min">四个角中 X 和 Y 坐标最小的</param>
        /// <param name="max">四个角中 X 和 Y 坐标最大的</param>
        public static void GetWorldCorners(this RectTransform rect, out Vector3 min, out Vector3 max)
        {
            // Get the bottom left corner.
            min = new Vector3(float.MaxValue, float.MaxValue, 0);
            // z starts at 0 but takes the chosen corner's z.
            max = new Vector3(float.MinValue, float.MinValue, 0);
            rect.GetWorldCorners(fourCornersArray);
            foreach (var corner in fourCornersArray)
            {
                // A corner replaces min only if it is smaller on both x and y, so the result is a
                // real corner rather than a per-axis minimum. For an unrotated rect this gives
                // bottom-left for min and top-right for max.
                if ((corner.x < min.x) && (corner.y < min.y))
                    min = corner;
                if ((corner.x > max.x) && (corner.y > max.y))
                    max = corner;
            }
        }

        /// <summary>
        /// 获取相对坐标系下四个角的坐标
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="min">四个角中 X 和 Y 坐标最小的</param>
        /// <param name="max">四个角中 X 和 Y 坐标最大的</param>
        public static void GetLocalCorners(this RectTransform rect, out Vector3 min, out Vector3 max)
        {
            // Get the bottom left corner.
            min = new Vector3(float.MaxValue, float.MaxValue, 0);
            max = new Vector3(float.MinValue, float.MinValue, 0);
            // Same selection as GetWorldCorners, in the rect's own space.
            rect.GetLocalCorners(fourCornersArray);
            foreach (var corner in fourCornersArray)
            {
                if ((corner.x < min.x) && (corner.y < min.y))
                    min = corner;
                if ((corner.x > max.x) && (corner.y > max.y))
                    max = corner;
            }
        }
    }
}
