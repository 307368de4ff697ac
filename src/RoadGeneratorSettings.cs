/*
 * Road generator settings that add two ground offsets.
 */
using System;

namespace Fennelia.Cartography
{
    [Serializable]
    public class RoadGeneratorSettings : GeneratorSettings
    {
        public float DefaultGroundOffset;
        public float DecalGroundOffset;
    }
}
