namespace Fennelia.Cartography.Internal.Generators.Shared
{
    /// <summary>
    /// One tile with its six neighbours, neighbor1 to neighbor6 in HexDirection order (NE, E, SE,
    /// SW, W, NW), so a job can mesh the tile without looking anything else up.
    /// </summary>
    public struct TerrainPointContainer
    {
        public TerrainPoint center;
        public TerrainPoint neighbor1;
        public TerrainPoint neighbor2;
        public TerrainPoint neighbor3;
        public TerrainPoint neighbor4;
        public TerrainPoint neighbor5;
        public TerrainPoint neighbor6;

        public TerrainPoint GetNeighbour(int direction)
        {
            switch (direction)
            {
                case 0: return neighbor1;
                case 1: return neighbor2;
                case 2: return neighbor3;
                case 3: return neighbor4;
                case 4: return neighbor5;
                default: return neighbor6;
            }
        }
    }
}
