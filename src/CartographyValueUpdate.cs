/*
 * Serializable description of one change to a cartography value at a grid position, with extra
 * per-mode bytes.
 */
using Unity.Mathematics;

namespace Fennelia.Cartography
{
    [System.Serializable]
    public struct CartographyValueUpdate
    {
        public CartographyValueType type;
        public CartographyValueUpdateMode mode;
        
        public int2 position;
        public byte value;
        public bool isBlocking;

        /// <summary>
        /// Meaning depends on mode and is not used by ToString.
        /// </summary>
        public byte[] modeData;

        public override string ToString()
        {
            return $"({position}) = {value}";
        }
    }
}
