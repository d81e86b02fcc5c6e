/*
 * Arranges child RectTransforms in a grid whose cell size is derived from the container's rect, so
 * the cells fill it. CalculateLayoutInputHorizontal picks row and column counts from the child
 * count and fitType, computes cellSize, then positions every child straight away; the vertical
 * input and SetLayout passes are empty. LayoutChildren maps each child index to a row and column
 * by layoutDirection. CalculateLayoutOffset shifts the grid and the partly filled line using the
 * two offset tables, indexed by direction and alignment.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bloom.QuavoTra.Unity.UI.Extension
{
    public class FlexibleGridLayout : LayoutGroup
    {
        /// <summary>
        /// Names the starting corner and the direction of the first line: the ToRight/ToLeft values
        /// fill row by row, the ToLower/ToUpper values column by column. The numeric order also
        /// selects rows of the offset tables.
        /// </summary>
        public enum Direction
        {
            UpperLeftToRight = 0,
            UpperLeftToLower,
            UpperRightToLeft,
            UpperRightToLower,
            LowerLeftToRight,
            LowerLeftToUpper,
            LowerRightToLeft,
            LowerRightToUpper,
        }

        /// <summary>
        /// Uniform keeps rows and columns at ceil(sqrt(count)); Width recomputes rows from columns,
        /// and Height recomputes columns from rows.
        /// </summary>
        public enum FitType
        {
            Uniform = 0,
            Width = 1,
            Height = 2,
        }

        /// <summary>
        /// Setting through SetProperty marks the layout dirty only when the value actually changes.
        /// </summary>
        public Direction layoutDirection { get { return m_LayoutDirection; } set { SetProperty(ref m_LayoutDirection, value); } }
        public TextAnchor layoutAlignment { get { return m_LayoutAlignment; } set { SetProperty(ref m_LayoutAlignment, value); } }
        public Vector2 spacing;

        public FitType fitType;

        /// <summary>
        /// Added to every cell, while lastLineOffset is added only to the line picked by
        /// alignRowColumn, whose x holds a row index and y a column index, with -1 meaning none.
        /// </summary>
        protected UnityEngine.Vector2 positionOffset = Vector2.zero;
        protected Vector2Int alignRowColumn = new Vector2Int(-1, -1);
        protected UnityEngine.Vector2 lastLineOffset = Vector2.zero;

        [SerializeField] protected Direction m_LayoutDirection;
        [SerializeField] protected TextAnchor m_LayoutAlignment;

        /// <summary>
        /// rows and columns drive sizing and index mapping; actualRows and actualColumns count the
        /// lines the children really occupy along the filling direction.
        /// </summary>
        protected int rows;
        protected int columns;
        protected int actualRows;
        protected int actualColumns;

        protected UnityEngine.Vector2 cellSize;

        /// <summary>
        /// Multipliers indexed by [(int)layoutDirection][(int)layoutAlignment], so each row follows
        /// the Direction order and each row's nine entries follow TextAnchor order.
        /// </summary>
        private static float[][] OffsetTableX = new float[][]
        {
            new[] { 0f  , 0f  , 0f  , .5f , .5f , .5f , 1f, 1f, 1f, },
            new[] { 0f  , .5f , 1f  , 0f  , .5f , 1f  , 0f, .5f, 1f, },
            new[] { 0f  , 0f  , 0f  , .5f , .5f , .5f , 1f, 1f, 1f, },
            new[] { -1f , -.5f, 0f  , -1f , -.5f, 0f  , -1f, -.5f, 0f, },
            new[] { -1f , -1f , -1f , -.5f, -.5f, -.5f, 0f, 0f, 0f, },
            new[] { 0f  , .5f , 1f  , 0f  , .5f , 1f  , 0f, .5f, 1f, },
            new[] { -1f , -1f , -1f , -.5f, -.5f, -.5f, 0f, 0f, 0f, },
            new[] { -1f , -.5f, 0f  , -1f , -.5f, 0f  , -1f, -.5f, 0f, },
        };

        private static float[][] OffsetTableY = new float[][]
        {
            new[] { 0f  , .5f , 1f  , 0f  , .5f , 1f  , 0f, .5f, 1f, },
            new[] { 0f  , 0f  , 0f  , .5f , .5f , .5f , 1f, 1f, 1f, },
            new[] { -1f , -.5f, 0f  , -1f , -.5f, 0f  , -1f, -.5f, 0f, },
            new[] { 0f  , 0f  , 0f  , .5f , .5f , .5f , 1f, 1f, 1f, },
            new[] { 0f  , .5f , 1f  , 0f  , .5f , 1f  , 0f, .5f, 1f, },
            new[] { -1f , -1f , -1f , -.5f, -.5f, -.5f, 0f, 0f, 0f, },
            new[] { -1f , -.5f, 0f  , -1f , -.5f, 0f  , -1f, -.5f, 0f, },
            new[] { -1f , -1f , -1f , -.5f, -.5f, -.5f, 0f, 0f, 0f, },
        };

        /// <summary>
        /// Positions are measured from the top-left, inset by padding. Example: cell width 90,
        /// spacing 10, column 2 and padding.left 5 give x = 180 + 20 + 5 = 205 before offsets.
        /// </summary>
        protected void GetItemPosition(int row, int column, out float x, out float y)
        {
            x = cellSize.x * column + spacing.x * column + padding.left;
            y = cellSize.y * row + spacing.y * row + padding.top;

            x += positionOffset.x;
            y += positionOffset.y;

            if (row == alignRowColumn.x)
            {
                x += lastLineOffset.x;
            }
            if (column == alignRowColumn.y)
            {
                y += lastLineOffset.y;
            }
        }

        /// <summary>
        /// Row-major directions divide by columns, column-major ones by rows, and the Right or
        /// Lower variants mirror the index. Example with 3 columns: UpperRightToLeft maps index 4
        /// to row 1 and column 3 - 1 - 1 = 1.
        /// </summary>
        protected void GetChildColumnRow(int index, out int row, out int column)
        {
            column = 0;
            row = 0;

            switch (m_LayoutDirection)
            {
                case Direction.UpperLeftToRight:
                    row = index / columns;
                    column = index % columns;
                    break;
                case Direction.UpperLeftToLower:
                    row = index % rows;
                    column = index / rows;
                    break;
                case Direction.UpperRightToLeft:
                    row = index / columns;
                    column = columns - 1 - index % columns;
                    break;
                case Direction.UpperRightToLower:
                    row = index % rows;
                    column = columns - 1 - index / rows;
                    break;
                case Direction.LowerLeftToRight:
                    row = rows - 1 - index / columns;
                    column = index % columns;
                    break;
                case Direction.LowerLeftToUpper:
                    row = rows - 1 - index % rows;
                    column = index / rows;
                    break;
                case Direction.LowerRightToLeft:
                    row = rows - 1 - index / columns;
                    column = columns - 1 - index % columns;
                    break;
                case Direction.LowerRightToUpper:
                    row = rows - 1 - index % rows;
                    column = columns - 1 - index / rows;
                    break;
            }
        }

        protected virtual void LayoutChildren()
        {
            var column = 0;
            var row = 0;

            CalculateLayoutOffset();

            for (var i = 0; i < rectChildren.Count; i++)
            {
                GetChildColumnRow(i, out row, out column);
                var item = rectChildren[i];

                GetItemPosition(row, column, out var xPos, out var yPos);
                SetChildAlongAxis(item, 0, xPos, cellSize.x);
                SetChildAlongAxis(item, 1, yPos, cellSize.y);
            }
        }

        /// <summary>
        /// Must run after rows, columns and cellSize are set, because every offset is derived from
        /// them.
        /// </summary>
        protected void CalculateLayoutOffset()
        {
            positionOffset = Vector2.zero;
            lastLineOffset = Vector2.zero;

            alignRowColumn = new Vector2Int(-1, -1);
            actualRows = rows;
            actualColumns = columns;
            switch (layoutDirection)
            {
                case Direction.UpperLeftToRight:
                case Direction.UpperRightToLeft:
                    // Example: 5 children in 3 columns need ceil(5/3) = 2 rows; 5 % 2 is nonzero,
                    // so row 1 becomes the aligned line.
                    actualRows = Mathf.CeilToInt((float)rectChildren.Count / columns);
                    alignRowColumn = new Vector2Int(rectChildren.Count % actualRows != 0 ? actualRows - 1 : -1, -1);
                    break;
                case Direction.LowerLeftToRight:
                case Direction.LowerRightToLeft:
                    actualRows = Mathf.CeilToInt((float)rectChildren.Count / columns);
                    // Bottom-up fills count their rows from the bottom, so the aligned line is
                    // rows - actualRows.
                    alignRowColumn = new Vector2Int(rectChildren.Count % actualRows != 0 ? rows - actualRows : -1, -1);
                    break;
                case Direction.UpperLeftToLower:
                case Direction.LowerLeftToUpper:
                    actualColumns = Mathf.CeilToInt((float)rectChildren.Count / rows);
                    alignRowColumn = new Vector2Int(-1, rectChildren.Count % actualColumns != 0 ? actualColumns - 1 : -1);
                    break;
                case Direction.UpperRightToLower:
                case Direction.LowerRightToUpper:
                    actualColumns = Mathf.CeilToInt((float)rectChildren.Count / rows);
                    alignRowColumn = new Vector2Int(-1, rectChildren.Count % actualColumns != 0 ? columns - actualColumns : -1);
                    break;
            }

            if (rectChildren.Count <= 0)
                return;
            switch (layoutAlignment)
            {
                case TextAnchor.UpperLeft:
                    break;
                case TextAnchor.UpperCenter:
                    break;
                case TextAnchor.UpperRight:
                    break;
                case TextAnchor.MiddleLeft:
                    break;
                case TextAnchor.MiddleCenter:
                    break;
                case TextAnchor.MiddleRight:
                    break;
                case TextAnchor.LowerLeft:
                    break;
                case TextAnchor.LowerCenter:
                    break;
                case TextAnchor.LowerRight:
                    break;
            }

            // Space left by unused lines. Example: 5 children with Uniform fit give rows 3 and
            // actualRows 2, so halfDeltaY is one cell plus spacing; halfDeltaX is 0 for row-major
            // directions because actualColumns equals columns.
            var halfDeltaX = (cellSize.x + spacing.x)* (columns  - actualColumns);
            var halfDeltaY = (cellSize.y + spacing.y) * (rows - actualRows);
            positionOffset.x += OffsetTableX[(int)layoutDirection][(int)layoutAlignment] * halfDeltaX;
            positionOffset.y += OffsetTableX[(int)layoutDirection][(int)layoutAlignment] * halfDeltaY;
            // Empty length on the partly filled line. Example: 5 children in 3 columns leave 3 - 5
            // % 3 = 1 empty cell, so lastAlignXDelta is one cell width plus spacing.
            var lastAlignXDelta = (actualColumns - (rectChildren.Count % actualColumns)) * (cellSize.x + spacing.x);
            var lastAlignYDelta = (actualRows - (rectChildren.Count % actualRows)) * (cellSize.y + spacing.y);

            lastLineOffset.x += OffsetTableY[(int)layoutDirection][(int)layoutAlignment]* lastAlignXDelta;
            lastLineOffset.y += OffsetTableY[(int)layoutDirection][(int)layoutAlignment] * lastAlignYDelta;
        }

        /// <summary>
        /// The whole layout happens in this pass: it sets rows, columns and cellSize and then
        /// positions the children, so the other layout overrides stay empty.
        /// </summary>
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();

            // Example: 5 children give a sqrt of 2.24, so rows and columns both start at 3; Width
            // then sets rows to ceil(5/3) = 2.
            var sqrt = Mathf.Sqrt(rectChildren.Count);
            rows = Mathf.CeilToInt(sqrt);
            columns = Mathf.CeilToInt(sqrt);

            switch (fitType)
            {
                case FitType.Width:
                    rows = Mathf.CeilToInt((float)rectChildren.Count / columns);
                    break;
                case FitType.Height:
                    columns = Mathf.CeilToInt((float)rectChildren.Count / rows);
                    break;
            }

            var parentWidth = rectTransform.rect.width;
            var parentHeight = rectTransform.rect.height;

            // Splits the width left after padding and inter-column gaps equally. Example: width
            // 300, 3 columns, spacing 10 and no padding give 100 - 6.67 = 93.33, and 3 × 93.33 + 2
            // × 10 = 300.
            var cellWidth = parentWidth / columns - ((spacing.x / columns) * (columns - 1)) - (padding.left / (float)columns) - (padding.right / (float)columns);
            var cellHeight = parentHeight / rows - ((spacing.y / rows) * (rows - 1)) - (padding.top / (float)rows) - (padding.bottom / (float)rows);

            cellSize.x = cellWidth;
            cellSize.y = cellHeight;

            LayoutChildren();
        }

        public override void CalculateLayoutInputVertical()
        {
        }

        public override void SetLayoutHorizontal()
        {
        }

        public override void SetLayoutVertical()
        {
        }
    }
}
