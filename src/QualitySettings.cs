/*
 * Serializable per-quality choice of a material and a layer, with GetForQuality returning the
 * entry for a CartographyQuality level.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography
{
    [Serializable]
    public class QualitySettings
    {
        public QualitySettingsEntry HighQuality;
        public QualitySettingsEntry MediumQuality;
        public QualitySettingsEntry LowQuality;
        public QualitySettingsEntry LowestQuality;

        /// <summary>
        /// Values outside the four handled levels throw ArgumentOutOfRangeException. The stored
        /// entry object itself is returned, so changes to it affect these settings.
        /// </summary>
        public QualitySettingsEntry GetForQuality(CartographyQuality quality)
        {
            switch (quality)
            {
                case CartographyQuality.High:
                    return HighQuality;
                case CartographyQuality.Medium:
                    return MediumQuality;
                case CartographyQuality.Low:
                    return LowQuality;
                case CartographyQuality.Lowest:
                    return LowestQuality;
                default:
                    throw new ArgumentOutOfRangeException(nameof(quality), quality, null);
            }
        }
    }

    [Serializable]
    public class QualitySettingsEntry
    {
        public Material Material;
        [SingleLayer]
        public int Layer;
    }
}
