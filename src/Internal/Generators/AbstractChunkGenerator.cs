using Fennelia.Cartography.Common;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Cartography.Rendering;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators
{
    /// <summary>
    /// Vertex and triangle (index) counts of the part of the mesh that belongs to the chunk.
    /// </summary>
    public struct GenerationResult
    {
        public int vertexCount;
        public int triangleCount;
    }

    /// <summary>
    /// Base of the generators that mesh one tile at a time: fills one TerrainPointContainer per
    /// chunk tile (the tile and its neighbours in HexDirection order), lets the subclass mesh
    /// them and turns the counted part into a Mesh. Its persistent buffers are reused across
    /// chunks, so it must be disposed.
    /// </summary>
    public abstract class AbstractChunkGenerator : IChunkMeshGenerator
    {
        protected readonly ICartographyConverter _converter;
        private readonly CartographyRenderer _map;
        private NativeList<TerrainPointContainer> _points;
        private NativeMesh _nativeMesh;

        protected AbstractChunkGenerator(CartographySettings cartographySettings, ICartographyConverter converter, CartographyRenderer map)
        {
            _converter = converter;
            _map = map;
            var total = _converter.ChunkSize * _converter.ChunkSize;
            _points = new NativeList<TerrainPointContainer>(total, Allocator.Persistent);
            // Initial capacity only; the lists grow when a chunk needs more.
            _nativeMesh = new NativeMesh(total * 6 * 24, Allocator.Persistent);
        }

        protected abstract float smoothnessAngle { get; }
        protected abstract byte[] ignoredDecorations { get; }

        protected abstract GenerationResult Generate(NativeList<TerrainPointContainer> nativePoints, NativeMesh nativeMesh, int wantedPointCount);
        protected abstract void InternalDispose();

        public Mesh Generate(TileChunk chunk)
        {
            // Cleared every call because the buffers persist between chunks.
            _points.Clear();
            var translator = _converter.Translator;
            for (var lx = 0; lx < chunk.Size.x; lx++)
            {
                for (var ly = 0; ly < chunk.Size.y; ly++)
                {
                    var point = chunk.Point + new int2(lx, ly);
                    var container = new TerrainPointContainer
                    {
                        center = GetTerrainPoint(point),
                        neighbor1 = GetTerrainPoint(translator.GetDiagonalNeighbor(point, 0)),
                        neighbor2 = GetTerrainPoint(translator.GetDiagonalNeighbor(point, 1)),
                        neighbor3 = GetTerrainPoint(translator.GetDiagonalNeighbor(point, 2)),
                        neighbor4 = GetTerrainPoint(translator.GetDiagonalNeighbor(point, 3)),
                        neighbor5 = GetTerrainPoint(translator.GetDiagonalNeighbor(point, 4)),
                        neighbor6 = GetTerrainPoint(translator.GetDiagonalNeighbor(point, 5))
                    };
                    _points.Add(container);
                }
            }

            _nativeMesh.Clear();
            var result = Generate(_points, _nativeMesh, _points.Length);
            var mesh = _nativeMesh.ToMesh(smoothnessAngle, result.vertexCount, result.triangleCount);
            mesh.name = $"{GetType().Name} ({chunk.Point})";
            return mesh;
        }

        /// <summary>
        /// Reads one tile like SquareTerrainGenerator does: points past the provider's edge are
        /// clamped to the nearest edge tile's data but keep their own position.
        /// </summary>
        private TerrainPoint GetTerrainPoint(int2 point)
        {
            var index = _map.PointToIndex(point);
            var theme = _map.GetTheme(index);
            var water = _map.GetWater(index);
            var bridge = _map.GetBridge(index);
            var customType = _map.GetCustomType(index);
            var elevation = _map.GetElevation(index);
            // Bridge tiles are lowered two steps beneath the combined elevation.
            var finalElevation = CartographyConverter.GetCombinedElevation(elevation, water, bridge, customType) + (bridge > 0 ? -2 : 0);

            // Four entries per theme/type slot: top, base top, side (the cliff, two slots on, as
            // on square maps) and base side.
            var texture = customType > 0
                ? _map.GetCustomTypeStartIndex() + _map.GetTerrainCustomTextureIndex(customType)
                : _map.GetTerrainTextureIndex(theme, _map.GetType(index));
            // Two water slots per theme, picked by water level 1 or 2; level 3 uses the first.
            var waterTexture = theme * 2 + math.max(0, water - 1) - (water == 3 ? 2 : 0);

            var positionWithoutLean = _converter.RemoveLean(_converter.PointToWorld(point, index));
            positionWithoutLean.y = _converter.ElevationStep * finalElevation;
            var seedOffset = _map.GetSeedOffset();
            Tile.GenerateRandomSeed(point.x + seedOffset.x, point.y + seedOffset.y, 0, out var seed, out _);
            return new TerrainPoint
            {
                position = _converter.ApplyLean(positionWithoutLean),
                positionWithoutLean = positionWithoutLean,
                elevation = elevation,
                topTexture = (byte)texture,
                water = water,
                waterTexture = (byte)waterTexture,
                sideTexture = (byte)(texture + 2),
                baseTopTexture = (byte)(texture + 1),
                baseSideTexture = (byte)(texture + 3),
                randomSeed = seed,
                distanceFromAreaOfInterest = _converter.GetDistanceFromAreaOfInterest(point),
                tintColor = _map.GetTintColor(index),
                isWithinMap = _map.IsWithinMap(point)
            };
        }

        /// <summary>
        /// All buffers are persistent allocations and must be released here.
        /// </summary>
        public void Dispose()
        {
            _points.Dispose();
            _nativeMesh.Dispose();
            InternalDispose();
        }
    }
}
