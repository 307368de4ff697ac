/*
 * Groups noise settings: a resolution, a global scale and strength, and four fixed layers that
 * each carry their own scale and strength.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography
{
    public interface INoiseSettings
    {
        int Resolution { get; }
        float GlobalScale { get; }
        float GlobalStrength { get; }
        NoiseLayerSettings Noise1 { get; }
        NoiseLayerSettings Noise2 { get; }
        NoiseLayerSettings Noise3 { get; }
        NoiseLayerSettings Noise4 { get; }
	}

    [Serializable]
    public struct NoiseLayerSettings
    {
        public float Scale;
        public float Strength;
    }
}
