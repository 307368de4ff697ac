/*
 * Creates one particle system covering the whole map, using a flat box emitter centred at half the
 * map's width and height. The tile predicate, converter and mesh generator are not used. The
 * particle budget and emission rate scale with the map's tile count times the configured
 * multipliers.
 */
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Rendering;
using UnityEngine;

using System;

namespace Fennelia.Cartography.Internal.WorldBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/World/ParticleEffect (Box)")]
    public class ParticleEffectWorldBrushBox : WorldBrush, IParticleEffectWorldBrush
    {
        [SerializeField]
        private Vector3 Offset = Vector3.zero;

        [SerializeField]
        private float CountMultiplier = 1f;

        [SerializeField, Space(16f)]
        private ParticleSystem Prefab;

        [SerializeField]
        private float RateMultiplier = 1f;
        
        public void Draw(Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator meshGenerator, Transform parent, uint randomSeed)
        {
            var clone = Instantiate(Prefab.gameObject, new Vector3(map.Width / 2f, 0f, map.Height / 2f), Quaternion.identity, parent).GetComponent<ParticleSystem>();
            clone.Stop(withChildren: true, stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);
            clone.useAutoRandomSeed = false;
            clone.randomSeed = randomSeed;
            var size = map.Width * map.Height;
            var main = clone.main;
            // For example, a 64 by 32 map has 2048 tiles. With CountMultiplier 0.5, the prefab's
            // maxParticles is multiplied by 1024.
            main.maxParticles *= Mathf.FloorToInt(size * CountMultiplier);
            var shape = clone.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = Offset;
            shape.rotation = Vector3.zero;
            // The box is 0.1 units thick, so particles start in a thin layer across the map's full
            // extent.
            shape.scale = new Vector3(map.Width, 0.1f, map.Height);
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            var emission = clone.emission;
            emission.rateOverTimeMultiplier = size * RateMultiplier;
            clone.Play(withChildren: true);
        }
    }
}
