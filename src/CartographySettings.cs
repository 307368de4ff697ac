using Fennelia.Cartography.Effects;
using Fennelia.Grid;

namespace Fennelia.Cartography
{
    [System.Serializable]
    public class CartographySettings
    {
        public TranslatorType Type;
        public int ChunkHeight;
        public int MaxElevation;
        public ShaderPropertyEffectCamera.Settings Lightmap;
        public ShaderPropertyEffectCamera.Settings Decals;
        public MinimapSettings Minimap;
        public TerrainGeneratorSettings Terrain;
        public RoadGeneratorSettings Roads;
        public WaterGeneratorSettings Water;
        public TileBrushSettings TileBrush;
        public ChunkBrushSettings ChunkBrush;
        public WorldBrushSettings WorldBrush;
        public GridSettings Grid;

        public bool UseChunkCulling = true;
#if UNITY_EDITOR
        public bool DirectBakeMode;
#endif

        public float MaxBillboardRotation = 55f;
        public float StatisticsUpdateInterval = 0.5f;
    }
}
