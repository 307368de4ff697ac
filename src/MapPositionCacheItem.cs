/*
 * Keeps a width-by-height grid of per-position values, currently only travel cost, in a flat array
 * that Unity can serialize. MapPositionCache owns one MapPositionCacheItem<float> and rebuilds it
 * whenever the map size changes. Lookups turn a point into a row-major index and return default
 * for out-of-range points instead of throwing. Every write marks the item dirty; nothing here
 * clears that flag, so callers must reset it once they have consumed the changes.
 */
using UnityEngine;

namespace Fennelia.Cartography
{
    [System.Serializable]
    public class MapPositionCache : IMapPositionCache
    {
        [SerializeField]
        private MapPositionCacheItem<float> _travelCost;

        /// <summary>
        /// Starting at -1 guarantees the first SetMapSize call differs from the stored size and
        /// allocates the item.
        /// </summary>
        [SerializeField]
        private int _width = -1;

        [SerializeField]
        private int _height = -1;

        public MapPositionCache(int width, int height)
        {
            SetMapSize(new Vector2Int(width, height));
        }

        public int Width => _width;

        public int Height => _height;

        public IMapPositionCacheItem<float> TravelCost => _travelCost;

        public void Clear()
        {
            _travelCost.Clear();
        }

        public void SetMapSize(Vector2Int point)
        {
            // Early exit, no resizing if no values have changed
            if ((point.x == _width) && (point.y == _height))
            {
                return;
            }

            _width = point.x;
            _height = point.y;

            // A new item is built on every size change, so all existing travel costs are
            // discarded.
            _travelCost = new MapPositionCacheItem<float>(_width, _height);
        }
    }

    [System.Serializable]
    public class MapPositionCacheItem<T> : IMapPositionCacheItem<T>
    {
        [SerializeField]
        private int _width;

        [SerializeField]
        private int _height;

        [SerializeField]
        private T[] _values;

        public MapPositionCacheItem(int width, int height)
        {
            SetMapSize(new Vector2Int(width, height));
        }

        public int Width => _width;

        public int Height => _height;

        public virtual bool IsDirty { get; set; }

        /// <summary>
        /// Writing through this private indexer is what sets IsDirty for single-value writes.
        /// </summary>
        private T this[int index]
        {
            get => _values[index];
            set
            {
                _values[index] = value;
                IsDirty = true;
            }
        }

        public T GetValue(Vector2Int point)
        {
            int index = PointToIndex(point);
            if (index == -1)
            {
                // The error is skipped for an empty map and for points lying exactly on the far
                // edge; with a 4x3 map, (4,1) returns default silently while (5,1) logs.
                if ((_width != 0) && (_height != 0) && (point.x != _width) && (point.y != _height))
                {
                    Debug.LogError($"Trying to get map position value for invalid position: {point.x}, {point.y}. MapSize:{_width}x{_height}");
                }
                return default;
            }
            return this[index];
        }

        public void SetValue(Vector2Int point, T value)
        {
            int index = PointToIndex(point);
            if (index == -1)
            {
                Debug.LogError($"Trying to set map position value for invalid position: {point.x}, {point.y}");
                return;
            }

            this[index] = value;

            IsDirty = true;
        }

        public void Clear()
        {
            for (int x = 0, l = _values.Length; x < l; x++)
            {
                _values[x] = default;
            }
            IsDirty = true;
        }

        /// <summary>
        /// Converts a point into an array stride index.
        /// </summary>
        public int PointToIndex(Vector2Int point)
        {
            if ((point.x < 0) || (point.y < 0) || (point.x >= _width) || (point.y >= _height))
            {
                return -1;
            }
            // Row-major layout: with width 4, point (1,2) maps to 2*4+1 = 9.
            int value = point.y * _width + point.x;

            // Catches an array shorter than width*height, such as one deserialized out of step
            // with the stored size.
            if (value >= _values.Length)
            {
                return -1;
            }

            return value;
        }

        public virtual void SetMapSize(Vector2Int point)
        {
            _width = point.x;
            _height = point.y;

            // The array is reallocated only when its length must change; a same-area resize such
            // as 2x6 to 3x4 reuses it and just zeroes it.
            if ((_values == null) || (_values.Length != (_width * _height)))
            {
                _values = new T[_width * _height];
            }
            else
            {
                for (int i = 0, l = _values.Length; i < l; i++)
                {
                    _values[i] = default;
                }
            }

            IsDirty = true;
        }
    }
}
