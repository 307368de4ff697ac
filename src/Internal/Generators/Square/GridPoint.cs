/*
 * Holds vertex data for one square-grid point; it is a different type from the GridPoint in
 * Fennelia.Cartography, even though the names match.
 */
using Unity.Mathematics;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    public struct GridPoint
    {
        public bool shouldRender;
        public float3 position;
        public float3 normal;
        public int texture1;
        public bool isCliff;
        public float occlusion;
        public bool needsDetails;
        public float easingStrength;
    }
}
