/*
 * Builds one particle system that emits from the surface of the tiles selected by the given
 * predicate. Draw clears the mesh generator and walks every map tile. It can keep only tiles whose
 * distance from the area of interest lies within a range. Each match is added to the generator and
 * counted. Draw then instantiates the prefab, fixes its random seed and points a mesh-shaped
 * emitter at the generated mesh. The particle budget and the emission rate are both multiplied by
 * the number of matched tiles.
 */
using System;
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography.Internal.WorldBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/World/ParticleEffect")]
    public class ParticleEffectWorldBrush : WorldBrush, IParticleEffectWorldBrush
    {
        [SerializeField]
        private Vector2 DistanceFromPlayableArea = Vector2.zero;
        
        [SerializeField, Space(16f)]
        private ParticleSystem Prefab;

        [SerializeField]
        private Vector3 Offset = Vector3.zero;

        public void Draw(Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator meshGenerator, Transform parent, uint randomSeed)
        {
            var validTiles = 0;
            
            meshGenerator.Clear();
            
            for (var x = 0; x < map.Width; x++)
            {
                for (var y = 0; y < map.Height; y++)
                {
                    var point = new Unity.Mathematics.int2(x, y);
                    // A zero vector turns the distance filter off. Otherwise x and y are inclusive
                    // bounds; for example, with (2,5), distances of 1 or 6 are skipped.
                    if (DistanceFromPlayableArea.magnitude > 0f)
                    {
                        var distance = converter.GetDistanceFromAreaOfInterest(point);
                        if (distance < DistanceFromPlayableArea.x || distance > DistanceFromPlayableArea.y)
                        {
                            continue;
                        }
                    }
                    
                    var tile = map.GetTile(point);
                    if (method(tile))
                    {
                        meshGenerator.Add(point);
                        validTiles++;
                    }
                }
            }
            
            var mesh = meshGenerator.Generate();
            var clone = Instantiate(Prefab.gameObject, Vector3.zero, Quaternion.identity, parent).GetComponent<ParticleSystem>();
            // The system is stopped and cleared first, because Unity does not allow changing
            // randomSeed while a particle system is playing.
            clone.Stop(withChildren: true, stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);
            clone.useAutoRandomSeed = false;
            clone.randomSeed = randomSeed;
            var main = clone.main;
            // The prefab's maxParticles counts per tile. For example, 100 with 40 matched tiles
            // gives 4000, and no matches gives 0.
            main.maxParticles *= validTiles;
            var shape = clone.shape;
            shape.shapeType = ParticleSystemShapeType.Mesh;
            shape.mesh = mesh;
            shape.position = Offset;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            var emission = clone.emission;
            // The prefab's rate multiplier is replaced by the tile count, so emission grows
            // linearly with the covered area.
            emission.rateOverTimeMultiplier = validTiles;
            clone.Play(withChildren: true);
        }
    }
}
