/*
 * Holds the data for one terrain point: its position with and without lean, elevation, top, side
 * and base texture bytes, water and water texture bytes, a random seed, distance from the area of
 * interest, a tint color and a flag for lying within the map.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Fennelia.Cartography.Internal.Generators.Shared {
    public struct TerrainPoint {
        public float3 position;
        public float3 positionWithoutLean;
        
        public byte elevation;

        public byte topTexture;
        public byte water;
        public byte waterTexture;

        public byte sideTexture;
        public byte baseTopTexture;
        public byte baseSideTexture;

        public uint randomSeed;

        public float distanceFromAreaOfInterest;
        public float3 tintColor;

        public bool isWithinMap;
    }
}
