/*
 * A width by height grid of floats, stored row by row, that is painted with value 1 by filled
 * circles and by thick lines, which are circles stamped along a grid walk. The result is exported
 * as an Alpha8 texture. Reads outside the stored array return 1.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
    public class BitmapCanvas
    {
        private float[] _values;
        private int _width;
        private int _height;

        public BitmapCanvas(int width, int height)
        {
            _width = width;
            _height = height;
            _values = new float[width * height];
            Clear();
        }

        /// <summary>
        /// x is not bounds-checked, so an x past the width lands in the next row.
        /// </summary>
        private int PointToIndex(int x, int y)
        {
            return y * _width + x;
        }

        public float GetValue(int x, int y)
        {
            int index = PointToIndex(x, y);
            // Only the flat index is tested; with width 4, reading (4,0) returns the value at
            // (0,1) rather than 1.
            if (index < 0 || index >= _values.Length) return 1;

            return _values[index];
        }

        public void Clear()
        {
            for (int i = 0; i < _values.Length; i++)
            {
                _values[i] = 0;
            }
        }

        public void DrawCircle(int2 point, float radius)
        {
            DrawCircleInternal(point, radius, 1);
        }

        public void DrawLine(int2 from, int2 to, float thickness)
        {
            DrawLineInternal(from, to, thickness, 1);
        }

        /// <summary>
        /// Walks from one endpoint to the other one grid step at a time, choosing the axis whose
        /// next half-step crossing comes first, or both when they tie, and stamps a circle at every
        /// point. Example from (0,0) to (2,1): ratios of 0.25 against 0.5 step horizontally, 0.75
        /// against 0.5 step vertically, and 0.75 against 1.5 step horizontally, ending at (2,1).
        /// </summary>
        private void DrawLineInternal(int2 from, int2 to, float radius, float value)
        {
            var dx = to.x - from.x;
            var dy = to.y - from.y;

            var absDX = Math.Abs(dx);
            var absDY = Math.Abs(dy);

            var stepX = dx > 0 ? 1 : -1;
            var stepY = dy > 0 ? 1 : -1;

            var point = new int2(from.x, from.y);
            DrawCircleInternal(point, radius, value);

            var dStepX = 0;
            var dStepY = 0;

            while (dStepX < absDX || dStepY < absDY)
            {
                // A zero delta on one axis makes its ratio positive infinity in double math, so
                // that axis is never stepped; equal endpoints stamp only the first circle.
                if (Math.Abs((0.5 + dStepX) / absDX - (0.5 + dStepY) / absDY) < 0.001f)
                {
                    // next step is diagonal
                    point.x += stepX;
                    point.y += stepY;
                    dStepX++;
                    dStepY++;
                }
                else if ((0.5 + dStepX) / absDX < (0.5 + dStepY) / absDY)
                {
                    // next step is horizontal
                    point.x += stepX;
                    dStepX++;
                }
                else
                {
                    // next step is vertical
                    point.y += stepY;
                    dStepY++;
                }

                DrawCircleInternal(point, radius, value);
            }
        }

        /// <summary>
        /// The bounding box is clamped to the canvas, and only cells whose squared distance from
        /// the centre is at most radius squared are set. minX and minY are at least 0, so the int
        /// cast floors them.
        /// </summary>
        private void DrawCircleInternal(int2 point, float radius, float value)
        {
            float minY = Math.Max(0, point.y - radius);
            float maxY = Math.Min(_height - 1, point.y + radius);
            var sqrRadius = radius * radius;

            for (int y = (int)minY; y <= maxY; y++)
            {
                float minX = Math.Max(0, point.x - radius);
                float maxX = Math.Min(_width - 1, point.x + radius);

                for (int x = (int)minX; x <= maxX; x++)
                {
                    if ((x - point.x) * (x - point.x) + (y - point.y) * (y - point.y) <= sqrRadius)
                    {
                        _values[PointToIndex(x, y)] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Each value becomes the pixel's alpha, and Alpha8 stores only that channel.
        /// </summary>
        public Texture2D ToTexture2D()
        {
            var texture = new Texture2D(_width, _height, TextureFormat.Alpha8, false);
            for (int x = 0; x < _width; x++)
            {
                for (int y = 0; y < _height; y++)
                {
                    texture.SetPixel(x, y, new Color(0, 0, 0, GetValue(x, y)));
                }
            }
            // SetPixel writes only the CPU copy; Apply uploads it for rendering.
            texture.Apply();
            return texture;
        }
    }
}
