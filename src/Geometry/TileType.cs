namespace Fennelia.Cartography.Geometry
{
    /// <summary>
    /// Terrain type layer values that RandomMeshTypeBrush picks its meshes by.
    /// </summary>
    public static class TileType
    {
        public const byte ARID_ONE = 1;
        public const byte ARID_TWO = 2;
        public const byte DRY = 3;
        public const byte TEMPERATE = 4;
        public const byte WET = 5;
    }
}
