/*
 * Scatters weighted random meshes over a tile, with instance count, spread and position randomness
 * read from curves evaluated at the tile's weight. The curves come from an external settings asset
 * when one is assigned, and from the inline settings otherwise. A positive weight threshold turns
 * the weight into a yes/no gate, and optional noise can reject the whole tile or single instances.
 */
using System;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes {
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Weighted Distribution")]
    public class WeightedDistributionTileBrush : AbstractWeightedTileBrush {
        [Header("Settings")]
        [SerializeField] protected WeightedDistributionTileBrushSettings _settings;
        [SerializeField] protected WeightedDistributionTileBrushSettingsObject _externalSettings;

        [SerializeField] private float _weightThreshold;
        [SerializeField] private float _heightOffset;

        [Header("Overrides")]
        [SerializeField] private AnimationCurve _countOverride = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
        [SerializeField] private float _randomnessMultiplier = 1.0f;

        [Header("Noise")]
        [SerializeField] private bool _useNoise;
        [SerializeField] private bool _invertNoise;
        [SerializeField] private SimpleNoiseSettings _noiseSettings;
        [SerializeField] private float _noiseThreshold = 0.5f;

        [Header("Meshes")]
        [SerializeField] private MeshWeights _weights;
        
       private INoiseGenerator _noiseGenerator;

        /// <summary>
        /// The noise generator exists only when _useNoise is set, which every noise check below
        /// also requires. Mesh weights are marked dirty before the base initialization runs.
        /// </summary>
        public override void Initialize() {
            if (_useNoise) {
                _noiseGenerator = new NoiseGenerator(_noiseSettings);
            }

            _weights.SetDirty();
            base.Initialize();
        }

        protected override AbstractMeshTileBrushSettings _internalMeshSettings => Settings;
        protected override WeightedTileBrushSettings _internalWeightSettings => Settings;
        protected WeightedDistributionTileBrushSettings Settings => _externalSettings != null ? _externalSettings.settings : _settings;

        protected override void DrawWeight(Tile tile, ICartographyConverter converter, float weight, Modifier modifier, CartographyQuality quality, bool containsDiagonalPassage, bool isNextToEdge) {
            if (!Enabled) return;
            
            // Count limits are read at the raw weight, before threshold mode may replace it.
            var min = Settings.countDistributionMin.Evaluate(weight);
            var max = Settings.countDistributionMax.Evaluate(weight);
            var globalOffset = new float3(0.0f, _heightOffset, 0.0f);

            if (_weightThreshold > 0.0f) {
                // Threshold mode inverts the test: with threshold 0.3, a weight of 0.2 becomes 1
                // and draws with limits of at least 2 and 4, while 0.5 becomes 0 and draws
                // nothing. The later curves then see weight 1.
                weight = weight < _weightThreshold ? 1 : 0;

                if (weight <= 0.0f) {
                    return;
                }

                if (weight >= 1.0f) {
                    min = Math.Max(2.0f, min);
                    max = Math.Max(4.0f, max);
                }
            }

            // Float Random.Range includes both ends, and the product is rounded: a roll of 2.6
            // with override 1, amount 1 and fidelity 0.5 gives 1.3, which rounds to 1.
            float count = Mathf.RoundToInt(Random.Range(min, max) * _countOverride.Evaluate(weight) * modifier.amount * quality.GetFidelityModifier());
            
            if (count == 0) {
                // Important brushes place one instance where rounding gave zero.
                if (IsImportant) {
                    count = 1;
                }
                else {
                    return;
                }
            }

            var spread = new Vector2(Settings.spreadX.Evaluate(weight), Settings.spreadY.Evaluate(weight));
            var instances = converter.PointToRandomWorld(tile.Point, (int)count,
                new TileRandomness {
                    randomness = Settings.positionRandomness.Evaluate(weight) * _randomnessMultiplier,
                    minSpread = spread
                });

            // In threshold mode the noise is sampled once per tile and can reject the whole tile.
            // Otherwise it is sampled per instance below. The noise is signed around 0, so inverted
            // noise passes where the plain noise is most negative.
            if (_weightThreshold > 0.0f && _useNoise) {
                // Clamp01 maps every negative sample to 0, so with _noiseThreshold 0.5 only signed
                // samples of at least 0.5 let the tile through.
                if (Mathf.Clamp01(_noiseGenerator.Sample(converter.PointToWorld(tile.Point, - 1)).x * (_invertNoise ? -1 : 1)) < _noiseThreshold) {
                    return;
                }
            }

            for (int i = 0; i < instances.Length; i++) {
                if (_useNoise && _weightThreshold <= 0.0f) {
                    if (Mathf.Clamp01(_noiseGenerator.Sample(instances[i]).x * (_invertNoise ? -1 : 1)) < _noiseThreshold) {
                        continue;
                    }
                }

                var mesh = _weights.GetRandom();
                // Each surviving instance takes its own weighted random mesh, raised by
                // _heightOffset plus the modifier offset and scaled by the modifier.
                DrawMesh(mesh.value, instances[i] + globalOffset + modifier.offset, modifier.scale, mesh.mirrorable);
            }
        }
    }
}
