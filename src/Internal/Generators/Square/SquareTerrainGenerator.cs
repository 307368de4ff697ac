/*
 * Builds a terrain mesh for one chunk of a square tile map. Generate samples the map over the
 * chunk plus a two-tile border into reused native buffers, then runs a chain of jobs. The jobs
 * turn each tile into nine points of a grid twice as fine, then compute normals, occlusion,
 * smoothing, perturbation and easing on it, and finally emit geometry into a NativeMesh. The mesh
 * is converted to a Unity Mesh on the main thread. All buffers are allocated once in the
 * constructor, shared across every Generate call, and released only by Dispose.
 */
using System;
using Fennelia.Grid;

using Fennelia.Cartography.Common;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Cartography.Rendering;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Square {
public class SquareTerrainGenerator : IChunkMeshGenerator, IDisposable {

    #region Initializers
    /// <summary>
    /// Tiles are sampled this far beyond each chunk side, so that edge and corner points at the
    /// chunk border see real neighbour data; _paddingTwice is the extra width across both sides.
    /// </summary>
    private const int _padding = 2;
    private const int _paddingTwice = _padding * 2;

    /// <summary>
    /// The result feeds both the mesh capacity in the constructor and the mesh job in Generate.
    /// Capacity is fixed from the quality read at construction.
    /// </summary>
    private int GetDivisions () {
        switch (CartographyConstants.quality)
        {
            case CartographyQuality.High:
                return 3;
            case CartographyQuality.Medium:
                return 2;
            case CartographyQuality.Low:
                return 1;
            case CartographyQuality.Lowest:
                return 1;
        }
        return 1;
    }

    public SquareTerrainGenerator (CartographySettings cartographySettings, ICartographyConverter converter, CartographyRenderer map, TerrainGeneratorSettings settings) {
        _cartographySettings = cartographySettings;
        _converter = converter;
        _map = map;
        _settings = settings;
        // Number of padded tiles; for example, a ChunkSize of 16 gives (16 + 4) * (16 + 4) = 400.
        var total = (_converter.ChunkSize + _paddingTwice) * (_converter.ChunkSize + _paddingTwice);
        // Vertex capacity scales with the padded tile count and the division count, so with 400
        // tiles at High quality it is 400 * 4 * 6 * 3 = 28800.
        _nativeMesh = new NativeMesh(total * 4 * 6 * GetDivisions(), Allocator.Persistent);
        _nativeWorldPositions = new NativeArray<float3>(total, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        _nativeTextures = new NativeArray<int>(total, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        _nativeElevations = new NativeArray<short>(total, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        _isChasm = new NativeArray<bool>(total, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        _nativeShouldRender = new NativeArray<bool>(total, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        // Scratch space for the nine positions the easing job examines around each grid point.
        _nativeNeighbours = new NativeArray<float3>(9, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        _worldWidth = _converter.ChunkSize + _paddingTwice;
        // The grid is twice the world width on each axis: a tile lands on even grid coordinates,
        // and the odd ones in between hold its edges and corners.
        _gridWidth = _worldWidth * 2;
        _nativeGrid = new NativeArray<GridPoint>(_gridWidth * _gridWidth, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        // Two counts written by the mesh job and handed to NativeMesh.ToMesh after the job chain
        // completes.
        _output = new NativeArray<int>(2, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
    }

    private readonly CartographySettings _cartographySettings;
    private readonly ICartographyConverter _converter;
    private readonly CartographyRenderer _map;
    private readonly TerrainGeneratorSettings _settings;

    private int _worldWidth;
    private int _gridWidth;

    #endregion Initializers

    #region Public Functions
    /// <summary>
    /// Runs synchronously and overwrites the shared buffers, so one generator can only build one
    /// chunk at a time.
    /// </summary>
    public Mesh Generate (TileChunk chunk) {

        // The buffers persist between calls, so stale render flags from the previous chunk are
        // cleared first.
        for (var i = 0; i < _nativeShouldRender.Length; i++)
        {
            _nativeShouldRender[i] = false;
        }

        var customTypeStartIndex = _map.GetCustomTypeStartIndex();
        for (var lx = -_padding; lx < chunk.Size.x + _padding; lx++)
        {
            for (var ly = -_padding; ly < chunk.Size.y + _padding; ly++)
            {
                // The row stride is the padded full chunk width; with ChunkSize 16, tile (lx, ly)
                // = (0, 0) maps to 2 + 2 * 20 = 42, and (-2, -2) maps to 0.
                var index = (lx + _padding) + (ly + _padding) * (_converter.ChunkSize + _paddingTwice);
                var point = chunk.Point + new int2(lx, ly);
                // Clamping makes padding that falls outside the map repeat the nearest border
                // tile, instead of reading out of range.
                var pointIndex = math.clamp(point.x, 0, _map.Width - 1)
                                    + math.clamp(point.y, 0, _map.Height - 1) * _map.Width;
                var theme = _map.GetTheme(pointIndex);
                var type = _map.GetType(pointIndex);
                var water = _map.GetWater(pointIndex);
                var bridge = _map.GetBridge(pointIndex);
                var customType = _map.GetCustomType(pointIndex);
                var elevation = CartographyConverter.GetCombinedElevation(_map.GetElevation(pointIndex), water, bridge, customType);
                // A tile under a bridge is dropped two elevation levels below its combined
                // elevation.
                var bridgeUnderElevation = bridge > 0 ? -2 : 0;
                var finalElevation = (short)(elevation + bridgeUnderElevation);

                int textureIndex;
                // Custom-type textures sit after the renderer's custom start index; other tiles
                // take their texture from theme and type.
                if (customType > 0)
                {
                    var customTextureIndex = _map.GetTerrainCustomTextureIndex(customType);
                    textureIndex = customTypeStartIndex + customTextureIndex;
                }
                else
                {
                    textureIndex = _map.GetTerrainTextureIndex(theme, type);
                }

                _nativeTextures[index] = textureIndex;
                _nativeElevations[index] = finalElevation;
                // A tile counts as a chasm when its custom elevation is -5 or lower; the grid job
                // uses this to swap which side's texture wins.
                _isChasm[index] = CartographyConverter.GetCustomElevation(customType) <= -5;

                // Only tiles inside the chunk produce visible geometry; padding tiles just supply
                // neighbour data.
                var shouldRender = lx >= 0 && lx < chunk.Size.x && ly >= 0 && ly < chunk.Size.y;
                _nativeShouldRender[index] = shouldRender;

                var worldPos = _converter.RemoveLean(_converter.PointToWorld(point, pointIndex));
                // Height comes only from elevation, replacing whatever y the converter produced.
                worldPos.y = _converter.ElevationStep * finalElevation;
                _nativeWorldPositions[index] = worldPos;
            }
        }
        var maxHeight = _converter.ElevationStep * _converter.MaxElevations;
        _nativeMesh.Clear();
        // The jobs are chained because every one of them reads and writes _nativeGrid. Normals
        // come before occlusion, which reads them, and both run before smoothing and perturbation
        // move the points.
        var constructGridJob = new ConstructGridJob
        {
            gridWidth = _gridWidth,
            worldWidth = _worldWidth,
            grid = _nativeGrid,
            worldPositions = _nativeWorldPositions,
            elevations = _nativeElevations,
            isChasm = _isChasm,
            textures = _nativeTextures,
            shouldRender = _nativeShouldRender
        };
        var constructGridHandle = constructGridJob.Schedule();

        var calcNormalsHandle = new CalculateNormalJob
        {
            gridWidth = _gridWidth,
            grid = _nativeGrid
        }.Schedule(constructGridHandle);

        var occludeHandle = new OccludeGridJob
        {
            gridWidth = _gridWidth,
            grid = _nativeGrid
        }.Schedule(calcNormalsHandle);


        var smoothHandle = new SmoothWorldPositionJob
        {
            smoothStrength = _settings.SmoothStrength,
            worldWidth = _worldWidth,
            gridWidth = _gridWidth,
            grid = _nativeGrid,
            elevations = _nativeElevations
        }.Schedule(occludeHandle);

        var perturbHandle = new PerturbGridJob
        {
            perturbFreq = _settings.PerturbFreq,
            perturbStrength = _settings.PerturbStrength,
            translator = _converter.Translator,
            grid = _nativeGrid
        }.Schedule(_nativeGrid.Length, 256, smoothHandle);

        var easeHandle = new CalculateGridEaseMultiplierJob
        {
            gridWidth = _gridWidth,
            grid = _nativeGrid,
            neighbours = _nativeNeighbours,
            elevationStep = _converter.ElevationStep,
            easingStrength = _settings.EasingStrength
        }.Schedule(perturbHandle);


        var meshJob = new GenerateMeshJob
        {
            divisions = GetDivisions(),
            worldLengthAndWidth = new int2(_nativeWorldPositions.Length, _worldWidth),
            gridWidth = _gridWidth,
            uvScale = _settings.UvScale,
            grid = _nativeGrid,
            textures = _nativeTextures,
            mesh = _nativeMesh,
            output = _output,
            easing = _settings.Easing,
            translator = _converter.Translator,
            maxHeight = maxHeight
        };
        var generateHandle = meshJob.Schedule(easeHandle);
        // Blocks until the whole chain is done, which is required before output and the native
        // mesh are read below.
        generateHandle.Complete();

        var meshDefinition = _nativeMesh.ToMesh(_settings.SmoothnessAngle, meshJob.output[0], meshJob.output[1]);
        meshDefinition.name = $"Square Terrain ({chunk.Point})";
        return meshDefinition;
    }
    #endregion Public Functions

    #region Functions

    /// <summary>
    /// Maps a padded tile index to its center point in the doubled grid; with worldWidth 20 and
    /// gridWidth 40, index 42 is tile (2, 2), which becomes grid (4, 4) = 4 + 40 * 4 = 164.
    /// </summary>
    public static int WorldToGrid (int worldIndex, int worldWidth, int gridWidth) {
        var x = worldIndex % worldWidth;
        var y = worldIndex / worldWidth;

        var xx = x * 2;
        var yy = y * 2;
        return xx + gridWidth * yy;
    }

    #endregion Functions

    #region Native Mesh Definition
    private NativeMesh _nativeMesh;
    private NativeArray<float3> _nativeWorldPositions;
    private NativeArray<int> _nativeTextures;
    private NativeArray<short> _nativeElevations;
    private NativeArray<bool> _isChasm;
    private NativeArray<bool> _nativeShouldRender;
    private NativeArray<GridPoint> _nativeGrid;
    private NativeArray<int> _output;
    private NativeArray<float3> _nativeNeighbours;

    /// <summary>
    /// Releases every persistent allocation made in the constructor; the generator must not be used
    /// afterwards.
    /// </summary>
    public void Dispose () {
        _nativeMesh.Dispose();
        _nativeWorldPositions.Dispose();
        _nativeTextures.Dispose();
        _nativeElevations.Dispose();
        _isChasm.Dispose();
        _nativeShouldRender.Dispose();
        _nativeGrid.Dispose();
        _output.Dispose();
        _nativeNeighbours.Dispose();
    }
    #endregion Native Mesh Definition
}
}
