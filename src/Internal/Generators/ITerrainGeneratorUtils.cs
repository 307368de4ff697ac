using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators {
    /// <summary>
    /// Uses Vector2 and Vector3 rather than float3. PointToWorld gives a 2D position, and elevation
    /// comes separately from GetElevation.
    /// </summary>
    public interface ITerrainGeneratorUtils : System.IDisposable {
        /// <summary>
        /// Converts a point to a world position
        /// </summary>
        Vector2 PointToWorld (int2 point);

        /// <summary>
        /// Gets the tile's elevation at the given point
        /// </summary>
        float GetElevation (int2 point);

        /// <summary>
        /// Returns all the neighbours of the tile
        /// </summary>
        Tile[] GetNeighbours (Tile tile);

        /// <summary>
        /// Returns a random foot position within the tile
        /// </summary>
        Vector3 GetRandomPositionWithinTile (Tile tile, float randomness);

        /// <summary>
        /// Casts a ray and returns the point that it hits (if any)
        /// </summary>
        bool Raycast (Ray ray, out int2 hit);

        /// <summary>
        /// Checks whether tile is within map
        /// </summary>
        bool IsWithinMap (int2 point);
    }
}
