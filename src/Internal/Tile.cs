/*
 * An immutable snapshot of one map cell: its positions, its byte-coded layers and flags, and two
 * random seeds. The constructor derives the seeds once from the point plus a seed offset, so tiles
 * with the same shifted coordinates get the same seeds. GetRandomSeed chooses between the plain
 * seed and the seed that includes the variation.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal
{
    public struct Tile
    {
        /// <summary>
        /// Added to the point before hashing, so moving the offset changes every seed without
        /// moving the tile.
        /// </summary>
        private int2 _seedOffset;
        private uint _randomSeed;
        private uint _randomSeedWithVariation;

        public int2 Point {get; }

        public float3 position { get; }
        public float3 worldPositionWithoutLean { get; }

        public Vector2 WorldPosition => new(position.x, position.z);

        public uint GetRandomSeed(bool includeVariation = true) => includeVariation
            ? _randomSeedWithVariation
            : _randomSeed;

        public byte Elevation { get; }
        public byte Theme { get; }
        public byte Type { get; }
        public byte CustomType { get; }
        public byte Decoration { get; }
        public byte Effect { get; }
        public byte Road { get; }
        public byte Bridge { get; }
        public byte Water { get; }
        public byte StandaloneDecoration { get; }
        public byte Variation { get; }
        public bool IsWithinMap { get; }
        public float3 TintColor { get; }
        public bool AllowBrushes { get; }
        public int TeamColorIndex { get; }

        public Tile(
            int2 point,
            float3 position,
            float3 worldPositionWithoutLean,
            byte elevation,
            byte theme,
            byte type,
            byte customType,
            byte decoration,
            byte effect,
            byte road,
            byte bridge,
            byte water,
            byte standaloneDecoration,
            byte variation,
            bool isWithinMap,
            float3 tintColor,
            int teamColorIndex,
            bool allowBrushes,
            int2 seedOffset
        )
        {
            _seedOffset = seedOffset;

            Point = point;

            this.position = position;
            this.worldPositionWithoutLean = worldPositionWithoutLean;
            Elevation = elevation;
            Theme = theme;
            Type = type;
            CustomType = customType;
            Decoration = decoration;
            Effect = effect;
            Road = road;
            Bridge = bridge;
            Water = water;
            StandaloneDecoration = standaloneDecoration;
            Variation = variation;
            IsWithinMap = isWithinMap;
            TintColor = tintColor;
            TeamColorIndex = teamColorIndex;
            AllowBrushes = allowBrushes;

            GenerateRandomSeed(
                point.x + _seedOffset.x,
                point.y + _seedOffset.y,
                variation,
                out _randomSeed,
                out _randomSeedWithVariation);
        }

        /// <summary>
        /// Mixes the coordinates with prime multipliers and two xor-shift rounds. The int
        /// arithmetic wraps in an unchecked context, and &gt;&gt; on an int copies the sign bit.
        /// The variation is added afterwards, also wrapping, so a variation of 0 makes both seeds
        /// equal.
        /// </summary>
        public static void GenerateRandomSeed(int x, int y, byte variation, out uint seed, out uint seedWithVariation)
        {
            var num = 289374 + x * 374761393 + y * 668265263;
            num = (num ^ num >> 13) * 1274126177;
            seed = (uint)(num ^ num >> 16);
            seedWithVariation = seed + variation;
        }
    }
}
