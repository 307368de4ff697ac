/*
 * Serializable settings shared by the road, terrain and water generator settings that derive from
 * it.
 */
using System;
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography
{
    [Serializable]
    public class GeneratorSettings
    {
        public bool Enabled;
        public float SmoothnessAngle;
        public float UvScale;
        public NoiseSettings Noise;
        /// <summary>
        /// Not serialized, so it must be assigned at runtime.
        /// </summary>
        [NonSerialized] public Texture2DArray TextureArray;
        public QualitySettings Quality;
    }
}
