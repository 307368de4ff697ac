/*
 * Terrain generator settings that add vertex easing, smoothing and perturbation values, with
 * defaults for new instances.
 */
using System;
using Fennelia.Cartography.Common;
using UnityEngine;

namespace Fennelia.Cartography
{
    [Serializable]
    public class TerrainGeneratorSettings : GeneratorSettings
    {
        public SplatVerticeEasing Easing;
        public float SmoothStrength = 0.1F;
        public float PerturbFreq = 1F;
        public float PerturbStrength = 0.02F;
        public float EasingStrength = 16;
    }
}
