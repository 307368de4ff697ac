/*
 * Fills the INoiseSettings shape from one scale and strength, which serve as both the global
 * values and every layer's values.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography
{
    [Serializable]
    public class SimpleNoiseSettings : INoiseSettings
    {
        [SerializeField] private int _resolution;
        [SerializeField] private float _scale;
        [SerializeField] private float _strength;

        public int Resolution { get { return _resolution; } }
        public float GlobalScale { get { return _scale; } }
        public float GlobalStrength { get { return _strength; } }

        /// <summary>
        /// Builds a new layer object on each read from the current scale and strength. Noise2
        /// through Noise4 call this same getter, so all four layers always match.
        /// </summary>
        public NoiseLayerSettings Noise1 { get { return new NoiseLayerSettings() { Scale = GlobalScale, Strength = GlobalStrength }; } }
        public NoiseLayerSettings Noise2 { get { return Noise1; } }
        public NoiseLayerSettings Noise3 { get { return Noise1; } }
        public NoiseLayerSettings Noise4 { get { return Noise1; } }
    }
}
