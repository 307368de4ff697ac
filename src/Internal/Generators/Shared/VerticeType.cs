/*
 * Names the vertex kinds: terrain, cliff, road, water surface and waterfall.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Shared {
    public enum VerticeType {
        Terrain,
        Cliff,
        Road,
        WaterSurface,
        WaterFall
    }
}
