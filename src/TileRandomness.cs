/*
 * Serializable settings passed to the converter's random point-to-world calls: randomness, minimum
 * spread, distance from center and vertical offset.
 */
using System;
using Unity.Mathematics;

namespace Fennelia.Cartography
{
    [Serializable]
    public struct TileRandomness
    {
        public float randomness;
        public float2 minSpread;
        public float distanceFromCenter;
        public float verticalOffset;
    }
}
