namespace Fennelia.Cartography
{
    /// <summary>
    /// Texture array indices a provider gives for one theme, type and road.
    /// </summary>
    public readonly struct TextureSet
    {
        public int Terrain { get; }
        public int Cliff { get; }
        public int Road { get; }
        public int WaterShallow { get; }
        public int WaterDeep { get; }

        public TextureSet(int terrain, int cliff, int road, int waterShallow, int waterDeep)
        {
            Terrain = terrain;
            Cliff = cliff;
            Road = road;
            WaterShallow = waterShallow;
            WaterDeep = waterDeep;
        }
    }
}
