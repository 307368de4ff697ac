/*
 * Builds a fog mesh over one chunk. Draw scans each row for runs of tiles that pass the predicate,
 * and the noise threshold when noise is enabled. For each run it records a world point half a tile
 * left of the first tile and another half a tile right of the last tile. These paired points feed
 * FogMeshGeneratorJob, which writes into a persistent NativeMesh; that mesh is converted to a Mesh
 * and wrapped in a MeshContainer. Initialize must run before Draw and Dispose after it, because
 * they allocate and free the native mesh that every Draw reuses.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using System;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.ChunkBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Chunk/Fog")]
    public class FogChunkBrush : ChunkBrush, IFogChunkBrush
    {
        /// <summary>
        /// A tile counts only when the x component of its noise sample is at least this value; it
        /// is read only when _useNoise is set.
        /// </summary>
        [SerializeField]
        private float _noiseThreshold = 0.5f;
        [SerializeField, Space(16)]
        private Material _material;
        [SerializeField]
        private Packages.Cartography.Fog.FogSettings _settings;
        [SerializeField]
        private bool _useNoise = false;
        [SerializeField]
        private NoiseSettings _noiseSettings;
        /// <summary>
        /// Created only by Initialize when _useNoise is set, and read only under the same flag.
        /// </summary>
        private NoiseGenerator _noiseGenerator;

        /// <summary>
        /// Persistent allocation shared by all Draw calls; it is cleared before each job writes
        /// into it.
        /// </summary>
        private NativeMesh _nativeMesh;

        public override void Initialize()
        {
            _nativeMesh = new NativeMesh(1024, Allocator.Persistent);

            if (_useNoise)
            {
                _noiseGenerator = new NoiseGenerator(_noiseSettings);
            }
        }

        public override void Dispose()
        {
            _nativeMesh.Dispose();
        }

        /// <summary>
        /// Bundles what CompleteMesh needs so that it can stay static and append to the same
        /// position list.
        /// </summary>
        struct DrawState 
        {
            public ICartographyConverter converter;
            public float halfTileWidth;
            public NativeList<float3> nativeWorldPositions;
        }

        public MeshContainer Draw(TileChunk chunk, Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter)
        {
            var state = new DrawState();
            state.converter = converter;
            // TempJob list, disposed on both return paths below.
            state.nativeWorldPositions = new NativeList<float3>(Allocator.TempJob);

            var tileSize = GetTileSize(state.converter);
            state.halfTileWidth = tileSize.x * 0.5f;

            // Runs never cross rows, because the run state is reset at the start of each row.
            for (int y = 0; y < chunk.Size.y; y++)
            {
                // True while a run is open, meaning its start point has been written but not its
                // end point.
                bool startNewMesh = false;
                float previousElevation = 0;
                int lastWrites = 0;

                for (int x = 0; x < chunk.Size.x; x++)
                {
                    var worldPoint = chunk.Point + new int2(x, y);

                    var tile = map.GetTile(worldPoint);
                    if (method(tile) && (!_useNoise || _noiseGenerator.Sample(new Vector2(worldPoint.x, worldPoint.y)).x >= _noiseThreshold))
                    {
                        if (startNewMesh)
                        {
                            // Complete off the mesh when the elevation changes between two points or after a few
                            // tiles. This avoids elevations going in between points from the old mesh to the new mesh.
                            lastWrites++;
                            // previousElevation holds the elevation of the run's first tile,
                            // because it is not updated on continue. Example on flat ground, six
                            // matching tiles x=0..5: x=0 opens a run; x=1 and x=2 continue; at x=3
                            // lastWrites reaches 4, so the run closes at 2 and reopens at 3; the
                            // row end closes it at 5. On flat ground, runs span at most three
                            // tiles.
                            if (x <= 0 || previousElevation == tile.position.y && lastWrites < 4)
                            {
                                continue;
                            }
                            CompleteMesh(chunk.Point, x - 1, y, 1, ref state);
                        }
                        // Direction -1 shifts the start point half a tile toward negative x.
                        CompleteMesh(chunk.Point, x, y, -1, ref state);
                        previousElevation = tile.position.y;
                        startNewMesh = true;
                        lastWrites = 1;
                        continue;
                    }
                    else if(startNewMesh)
                    {
                        // A non-matching tile closes the open run at the previous column.
                        CompleteMesh(chunk.Point, x - 1, y, 1, ref state);
                        startNewMesh = false;
                        continue;
                    }
                }
                // A run still open at the row's end closes at the last column.
                if (startNewMesh)
                {
                    CompleteMesh(chunk.Point, chunk.Size.x - 1, y, 1, ref state);
                }
            }

            if (state.nativeWorldPositions.Length > 0)
            {
                _nativeMesh.Clear();

                var job = new Packages.Cartography.Fog.FogMeshGeneratorJob
                {
                    tileSize = tileSize,
                    textureScale = _settings.textureScale,
                    tilt = _settings.tilt,
                    fill = _settings.fill,
                    instanceCount = _settings.instanceCount,
                    instanceDensity = _settings.instanceDensity,
                    groundOffset = _settings.groundOffset,
                    animationSpeed = _settings.animationSpeed,
                    color1 = _settings.color1,
                    color2 = _settings.color2,
                    worldPositions = state.nativeWorldPositions,
                    mesh = _nativeMesh,
                    padding = _settings.padding,
                };

                // The job is completed immediately, so _nativeMesh is fully written before ToMesh
                // reads it.
                var handle = job.Schedule();
                handle.Complete();

                var mesh = _nativeMesh.ToMesh(30f, 0, 0);
                mesh.name = "Tiled Brush (" + base.name + ")";

                var meshContainer = new MeshContainer
                {
                    Mesh = mesh,
                    Materials = new Material[] { _material },
                    Position = float3.zero,
                    Layer = 0,
                    CastShadows = false,
                    ReceiveShadows = false,
                };
                state.nativeWorldPositions.Dispose();
                return meshContainer;
            }
            state.nativeWorldPositions.Dispose();
            // When no tile matched, a default MeshContainer with no mesh is returned.
            return new MeshContainer();
        }

        /// <summary>
        /// Shifts the tile's world point along x by halfTileWidth times direction; for example,
        /// with a tile width of 1, direction -1 moves it 0.5 left and direction 1 moves it 0.5
        /// right.
        /// </summary>
        private static void CompleteMesh(int2 point, int x, int y, int direction, ref DrawState state)
        {
            float3 worldPoint = state.converter.PointToWorld(point + new int2(x, y), -1) + new float3(state.halfTileWidth, 0, 0) * direction;
            state.nativeWorldPositions.Add(worldPoint);
        }

        /// <summary>
        /// Measures one tile at the grid origin: the x span comes from the step from (0,0) to
        /// (1,0), and the z span from the step from (0,0) to (0,1). Every tile is then treated as
        /// having this size.
        /// </summary>
        private float3 GetTileSize(ICartographyConverter converter)
        {
            var topLeft = converter.Translator.PointToWorld(new int2(0, 0), 0);
            var topRight = converter.Translator.PointToWorld(new int2(1, 0), 0);
            var bottomLeft = converter.Translator.PointToWorld(new int2(0, 1), 0);

            return new float3(topRight.x - topLeft.x, 0, bottomLeft.z - topLeft.z);
        }
    }
}
