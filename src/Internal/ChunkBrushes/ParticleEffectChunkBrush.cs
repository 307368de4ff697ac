/*
 * Spawns particles over the tiles of a chunk. Draw collects the chunk tiles that pass the
 * predicate and, if set, a distance band. It adds them to the shared mesh generator and hands the
 * generated mesh to TryGenerateGameObject. That method instantiates the prefab and sets every
 * particle system in it to emit from the mesh's triangles, scaled by tile count and seeded by the
 * chunk. Null is returned when nothing qualifies.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Grid;
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Rendering;
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.ChunkBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Chunk/ParticleEffect")]
    public class ParticleEffectChunkBrush : ChunkBrush, IParticleEffectChunkBrush
    {
        /// <summary>
        /// Holds an inclusive band: x is the minimum and y the maximum distance from the area of
        /// interest; a zero vector turns the filter off.
        /// </summary>
        [SerializeField] private Vector2 DistanceFromPlayableArea = Vector2.zero;
        [SerializeField, Space(16)] private ParticleSystem Prefab;
        [SerializeField] private Vector3 Offset = Vector3.zero;

        public GameObject Draw(TileChunk chunk, Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator meshGenerator)
        {
            int writes = 0;
            // The mesh generator is shared between calls, so it is cleared before this chunk's
            // tiles are added.
            meshGenerator.Clear();
            for (int chunkX = 0; chunkX < chunk.Size.x; chunkX++)
            {
                for (int chunkY = 0; chunkY < chunk.Size.y; chunkY++)
                {
                    var worldPoint = chunk.Point + new int2(chunkX, chunkY);

                    if (DistanceFromPlayableArea.magnitude > 0)
                    {
                        var distance = converter.GetDistanceFromAreaOfInterest(worldPoint);
                        if (distance < DistanceFromPlayableArea.x || distance > DistanceFromPlayableArea.y)
                        {
                            continue;
                        }
                    }

                    var tile = map.GetTile(worldPoint);

                    if (method(tile))
                    {
                        meshGenerator.Add(worldPoint);
                        writes++;
                    }
                }
            }

            // writes is the number of tiles added, and it later scales particle counts.
            if (writes <= 0)
            {
                return null;
            }

            return TryGenerateGameObject(Prefab, writes, Offset, meshGenerator.Generate(), (uint)chunk.RandomSeed);
        }

        public static GameObject TryGenerateGameObject(ParticleSystem prefab, int count, Vector3 offset, Mesh mesh, uint seed)
        {
            // Rejects an empty mesh or one with fewer than three triangle indices, since the mesh
            // shape needs at least one whole triangle.
            if (mesh.vertexCount == 0)
            {
                return null;
            }

            if (mesh.triangles.Length < 3)
            {
                return null;
            }

            var copy = GameObject.Instantiate(prefab.gameObject, Vector3.zero, Quaternion.identity);

            foreach (var particleEffect in copy.GetComponentsInChildren<ParticleSystem>())
            {
                // Each system is stopped and cleared before it is reconfigured, then restarted
                // with the new seed and shape.
                particleEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                particleEffect.useAutoRandomSeed = false;
                // A fixed seed from the chunk makes the same chunk produce the same particle
                // pattern each time it is generated.
                particleEffect.randomSeed = seed;

                var main = particleEffect.main;
                // Both the particle cap and the emission rate grow with the tile count; for
                // example, a prefab cap of 10 over 12 tiles becomes 120.
                main.maxParticles *= count;

                var shape = particleEffect.shape;
                shape.shapeType = ParticleSystemShapeType.Mesh;
                shape.mesh = mesh;
                shape.position = offset;
                shape.rotation = Vector3.zero;
                shape.scale = Vector3.one;
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;

                var emission = particleEffect.emission;
                emission.rateOverTimeMultiplier *= count;

                particleEffect.Play();
            }

            return copy;
        }
    }
}
