/*
 * Turns a chunk of map tiles into a road mesh textured from an atlas. Generate reads each tile and
 * its neighbors from the renderer into Road records with random values seeded from the chunk seed
 * and local position, then runs a Burst job to completion. The job scores each tile by which of
 * itself and its east, south and south-east neighbors carry road. It skips negative scores and
 * emits one noise-displaced quad per remaining tile with atlas UVs and four-way texture blends.
 * Ground offset and bridge handling follow the quality setting through a static event that Dispose
 * unsubscribes.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Rendering;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    public struct Road
    {
        public Tile center;
        public Tile north;
        public Tile northEast;
        public Tile east;
        public Tile southEast;
        public Tile south;

        public int randomTwo;
        public int randomFour;

        /// <summary>
        /// road is zero where there is no road; texture is the index GetPoint builds from theme and
        /// road kind.
        /// </summary>
        public struct Tile
        {
            public byte texture;
            public byte road;
            public float3 position;
        }

        /// <summary>
        /// Builds a 4-bit mask: center is bit 0, east bit 1, south bit 2, south-east bit 3. Each
        /// flag is 0 or 2, so y is 0 and z is 1 only when all four carry road. Partial sets score
        /// mask minus 1 and the full set scores 29. Examples: no road gives -1, center alone 0,
        /// center and east 2.
        /// </summary>
        public int CalculateScore()
        {
            var a1 = center.road > 0 ? 2 : 0;
            var b1 = east.road > 0 ? 2 : 0;
            var c1 = south.road > 0 ? 2 : 0;
            var d1 = southEast.road > 0 ? 2 : 0;
            var a2 = a1 >> 1;
            var b2 = b1 >> 1;
            var c2 = c1 >> 1;
            var d2 = d1 >> 1;
            var x = a2 & 1 | (b2 & 1) << 1 | (c2 & 1) << 2 | (d2 & 1) << 3;
            var y = ((a1 & 1) + (b1 & 1) + (c1 & 1) + (d1 & 1) + 1) >> 2;
            var z = (a2 + b2 + c2 + d2) >> 2;
            var u = z << 1 | y;
            var v = x - (z & 1);

            var score = u * 8 + v - 1;
            if (score < 0)
            {
                return score;
            }

            if (score > 14)
            {
                // texture code is 0-14 inclusive
                score = 14;
            }
            
            // The full set is clamped to 14 and lands on 28 to 31 via randomFour; partial scores 0
            // to 13 shift to 14 to 27 when randomTwo is 1, so all scores fit 32 atlas cells.
            if (score == 14)
            {
                score += 14 + randomFour;
            } else if (randomTwo > 0)
            {
                //+14 allows add a second version of the road texture
                //turning from (0 - 13) to (14 - 27)
                score += 14;
            }
            
            return score;
        }
    }
    
    [BurstCompile]
    public struct SquareRoadGeneratorJob : IJob
    {
        /// <summary>
        /// The atlas is 8 cells wide (0.125 each) and 4 rows tall (0.25 each).
        /// </summary>
        public const int TileCount = 8;
        private const float TileTexelSize = 0.125f;
        private const float TileTexelSize2 = 0.25f;

        [ReadOnly]
        public NativeArray<Road> roadTiles;

        [ReadOnly]
        public float groundOffset;
        
        [ReadOnly]
        public int wantedTileCount;
        
        [ReadOnly]
        public float noiseFrequency;
        [ReadOnly]
        public float noiseStrength;
        
        public NativeMesh mesh;
        [WriteOnly]
        public NativeArray<int> output;
        
        public void Execute()
        {
            var tileCount = 0;
            for (var i = 0; i < roadTiles.Length; i++)
            {
                var tile = roadTiles[i];
                var score = tile.CalculateScore();
                if (score < 0)
                {
                    //Negative scores create no road tile
                    continue;
                }
                
                //Create road tile
                CreateRoad(tile, score);
                tileCount++;
                // Only tiles that produced a quad are counted and Generate passes the total tile
                // count, so counts are captured only when every tile has road; otherwise output
                // keeps the zeros Generate wrote.
                if (tileCount == wantedTileCount)
                {
                    //Grab the render count from job, before it finishes or continues
                    output[0] = mesh.vertexCount;
                    output[1] = mesh.triangleCount;
                }
            }
        }

        private void CreateRoad(Road road, int score)
        {
            //Grab the texture based on the tileset prepared by RoadTileGenerator
            var x = score % TileCount;
            // Example: score 29 gives column 5, row 3, so the cell spans uv (0.625, 0.75) to
            // (0.75, 1.0).
            var y = score / TileCount;
            var uv = new float2(TileTexelSize * x, TileTexelSize2 * y);

            //Grab verticies
            var southWest = CreateVertice(road.south, uv);
            // Corners come from the south, center, east and south-east tile positions, each paired
            // with the matching corner of the atlas cell.
            var northWest = CreateVertice(road.center, uv + new float2(0, TileTexelSize2));
            var northEast = CreateVertice(road.east, uv + new float2(TileTexelSize, TileTexelSize2));
            var southEast = CreateVertice(road.southEast, uv + new float2(TileTexelSize, 0));

            // Components follow corner order SW, NW, NE, SE; a neighbor without road borrows the
            // center's texture.
            var textures = new int4(
                road.south.road > 0 ? road.south.texture : road.center.texture,
                road.center.texture,
                road.east.road > 0 ? road.east.texture : road.center.texture,
                road.southEast.road > 0 ? road.southEast.texture: road.center.texture
            );
            
            southWest = southWest.SetTextures(textures);
            northWest = northWest.SetTextures(textures);
            northEast = northEast.SetTextures(textures);
            southEast = southEast.SetTextures(textures);
            
            //Set splat blends
            southWest = southWest.SetBlends(1, 0, 0, 0);
            // All four vertices share one texture set, and the one-hot blend marks which slot is
            // the vertex's own corner.
            northWest = northWest.SetBlends(0, 1, 0, 0);
            northEast = northEast.SetBlends(0, 0, 1, 0);
            southEast = southEast.SetBlends(0, 0, 0, 1);
            
            mesh.AddQuad(southWest, northWest, northEast, southEast);
        }
        
        private SplatVertice CreateVertice(Road.Tile tile, float2 uv)
        {
            //Adjust and perturb with noise
            var position = tile.position + new float3(0, groundOffset, 0);
            position = Perturb(position);

            //Create vertice object
            var vertice = new SplatVertice
            {
                position = position,
            };

            //Set UV based on TileTexelSize
            vertice = vertice.SetUv(uv);
            
            return vertice;
        }

        private float3 Perturb(float3 v)
        {
            //This is a slim noise implementation for roads to differenciate it from terrain noise

            // snoise returns values in -1 to 1, so the offset is already centred on the tile.
            var n1 = noise.snoise(new float2(v.x, v.z) * noiseFrequency);
            n1 *= noiseStrength;
            
            // The second sample is shifted by (8, -8) so x and z move differently; y is untouched
            // and each axis moves at most noiseStrength.
            var n2 = noise.snoise(new float2(v.x + 8, v.z - 8) * noiseFrequency);
            n2 *= noiseStrength;
            
            v.x += n1;
            v.z += n2;
            
            return v;
        }
    }
    
    public class SquareRoadGenerator : IChunkMeshGenerator, IDisposable
    {
        private readonly CartographyRenderer _map;
        private readonly RoadGeneratorSettings _settings;
        private NativeList<Road> _nativeTiles;
        
        private NativeMesh _nativeMesh;
        private NativeArray<int> _output;

        private float _groundOffset;
        private bool _canGenerateRoadUnderBridge;
        
        public SquareRoadGenerator(CartographySettings cartographySettings, CartographyRenderer map, RoadGeneratorSettings settings, ICartographyConverter converter)
        {
            _map = map;
            _settings = settings;
            
            //Prepare tiles array
            _nativeTiles = new NativeList<Road>(converter.ChunkSize * converter.ChunkSize, Allocator.Persistent);
            _nativeMesh = new NativeMesh(_nativeTiles.Length * 32, Allocator.Persistent);
            _output = new NativeArray<int>(2, Allocator.Persistent);

            // The static event keeps this instance referenced until Dispose removes the handler.
            CartographyConstants.onQualityChanged += HandleQualityChanged;
            HandleQualityChanged();
        }

        /// <summary>
        /// Starts from the default offset with bridges suppressing roads, then switches to the
        /// decal offset and allows roads under bridges when the current quality draws on the Decals
        /// layer.
        /// </summary>
        private void HandleQualityChanged()
        {
            //RoadDecal should be lower than terrain so it doesnt float up
            _groundOffset = _settings.DefaultGroundOffset;
            _canGenerateRoadUnderBridge = false;
            
            var layer = _settings.Quality.GetForQuality(CartographyConstants.quality).Layer;
            if (layer == LayerMask.NameToLayer("Decals"))
            {
                _groundOffset = _settings.DecalGroundOffset;
                _canGenerateRoadUnderBridge = true;
            }
        }

        public Mesh Generate(TileChunk chunk)
        {
            _nativeTiles.Clear();
            
            //Populate tiles
            for (var x = 0; x < chunk.Size.x; x++)
            {
                // x is outer and y inner, so tile i sits at local (i / Size.y, i % Size.y).
                for (var y = 0; y < chunk.Size.y; y++)
                {
                    _nativeTiles.Add(GetTile(chunk, x, y));
                }
            }

            // Reset on every call because the job writes output only when every tile yields road.
            _output[0] = 0;
            _output[1] = 0;
            
            var tileCount = _nativeTiles.Length;
            _nativeMesh.Clear();
            var job = new SquareRoadGeneratorJob
            {
                roadTiles = _nativeTiles.AsArray(),
                groundOffset = _groundOffset,
                noiseFrequency = _settings.Noise.GlobalScale,
                noiseStrength = _settings.Noise.GlobalStrength,
             
                //Output
                wantedTileCount = tileCount,
                mesh = _nativeMesh,
                output = _output
            };
            var handle = job.Schedule();
            handle.Complete();
            
            //Generate the mesh based on job normal calculator
            var chunkMesh = _nativeMesh.ToMesh(_settings.SmoothnessAngle, job.output[0], job.output[1]);
            chunkMesh.name = $"Square Road ({chunk.Point})";
            return chunkMesh;
        }

        private Road GetTile(TileChunk chunk, int x, int y)
        {
            // The seed mixes the chunk seed with local x and y; randomTwo is 0 or 1 and randomFour
            // 0 to 3, as the upper bound is exclusive.
            var tileRandom = new Random((uint) (chunk.RandomSeed + CartographyRenderer.GetRandomSeed(x, y)));
            var tilePoint = chunk.Point + new int2(x, y);
            var road = new Road
            {
                center = GetPoint(tilePoint),
                
                north = GetPoint(tilePoint + new int2(0, 1)),
                northEast = GetPoint(tilePoint + new int2(1, 1)),
                east = GetPoint(tilePoint + new int2(1, 0)),
                southEast = GetPoint(tilePoint + new int2(1, -1)),
                south = GetPoint(tilePoint + new int2(0, -1)),

                randomTwo = tileRandom.NextInt(0,2),
                randomFour = tileRandom.NextInt(0,4)
            };
            
            return road;
        }

        private Road.Tile GetPoint(int2 worldPoint)
        {
            var tile = _map.GetTile(worldPoint);
            return new Road.Tile
            {
                position = tile.position,
                //We multiply by 4 as there is 4 roads for each tileset aka Theme. (Dirt - Coal - Snow - Pavement)
                texture = (byte) (tile.Theme * 4 + math.max(tile.Road - 1, 0) * 2),
                road = !_canGenerateRoadUnderBridge && tile.Bridge > 0 ? (byte) 0 : tile.Road
            };
        }

        public void Dispose()
        {
            _nativeTiles.Dispose();
            _nativeMesh.Dispose();
            _output.Dispose();
            CartographyConstants.onQualityChanged -= HandleQualityChanged;
        }
    }
}
