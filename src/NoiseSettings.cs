/*
 * Holds inspector-serialized noise parameters: a resolution, a global scale and strength, and four
 * noise layers. Read-only properties expose these values to satisfy INoiseSettings, so other code
 * cannot change them at runtime.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography
{
    [Serializable]
    public class NoiseSettings : INoiseSettings
    {
        [SerializeField] private int _resolution;
        [SerializeField] private float _globalScale;
        [SerializeField] private float _globalStrength;
        /// <summary>
        /// Each of the four layers is edited separately here. In SimpleNoiseSettings, by contrast,
        /// every layer is built from one scale and strength.
        /// </summary>
        [SerializeField] private NoiseLayerSettings _noise1;
        [SerializeField] private NoiseLayerSettings _noise2;
        [SerializeField] private NoiseLayerSettings _noise3;
        [SerializeField] private NoiseLayerSettings _noise4;
        
        public int Resolution { get { return _resolution; } }
        public float GlobalScale { get { return _globalScale; } }
        public float GlobalStrength { get { return _globalStrength; } }
        public NoiseLayerSettings Noise1 { get { return _noise1; } }
        public NoiseLayerSettings Noise2 { get { return _noise2; } }
        public NoiseLayerSettings Noise3 { get { return _noise3; } }
        public NoiseLayerSettings Noise4 { get { return _noise4; } }
    }
}
