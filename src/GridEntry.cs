/*
 * Pairs a material with a grid point that bundles the elevation restriction, grid style and blend
 * mode with world position and origin, color, two scales, an alpha modifier and a ground offset.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public struct GridEntry
    {
        public Material material;
        public GridPoint point;
    }

    public struct GridPoint
    {
        public ElevationRestriction Restriction;
        public GridType Type;
        public GridBlend Blend;

        public float3 WorldPosition;
        public float3 WorldOrigin;

        public Color Color;
        public float scale;
        public float secondaryScale;
        public float alphaModifier;
        public float groundOffset;
    }
}
