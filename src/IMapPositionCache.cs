/*
 * Stores per-point values sized to the map. Travel cost, held as floats, is the only cached layer,
 * and each item keeps its own size and a dirty flag.
 */
using UnityEngine;

namespace Fennelia.Cartography
{
    public interface IMapPositionCache
    {
        int Width { get; }
        int Height { get; }

        IMapPositionCacheItem<float> TravelCost { get; }

        void SetMapSize(Vector2Int point);
    }

    public interface IMapPositionCacheItem<T>
    {
        int Width { get; }
        int Height { get; }

        T GetValue(Vector2Int point);
        void SetValue(Vector2Int point, T value);

        void SetMapSize(Vector2Int point);
        bool IsDirty { get; set; }
    }
}
