using Unity.Mathematics;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    public static class GeneratorTools
    {
        /// <summary>
        /// Moves a position sideways by simplex noise sampled at its x and z, up to strength on
        /// each axis. The height is kept, and equal positions move alike, so chunk seams and
        /// shared points stay joined.
        /// </summary>
        public static float3 Perturb(float3 position, float frequency, float strength)
        {
            float2 p = new float2(position.x, position.z) * frequency;
            position.x += noise.snoise(p) * strength;
            // A far-off sample point keeps the z offset independent of the x offset.
            position.z += noise.snoise(p + new float2(31.7f, -17.3f)) * strength;
            return position;
        }
    }
}
