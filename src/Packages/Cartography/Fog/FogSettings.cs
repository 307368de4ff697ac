/*
 * Asset holding fog generation values; SimpleFogPlaneBehavior copies them into
 * FogMeshGeneratorJob, scaling some by its own multipliers and tinting both colours.
 */
using UnityEngine;

namespace Packages.Cartography.Fog
{
    [CreateAssetMenu(fileName = "FogSettings", menuName = "Fennelia/Cartography/Fog Settings")]
    public class FogSettings : ScriptableObject
    {
        public Unity.Mathematics.float2 textureScale;
        public float tilt;
        public float fill;
        public Unity.Mathematics.float2 padding;
        public int instanceCount;
        public float instanceDensity;
        public float groundOffset;
        public float animationSpeed;
        public Color color1;
        public Color color2;
    }
}
