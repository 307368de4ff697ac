/*
 * Serializable grid configuration: an on/off switch, four blend passes that each carry their own
 * layer, materials and shadow flags, and generator values for fill, mark and outline sizes plus
 * the light, default, dark and outline colours.
 */
using Fennelia.Cartography.Internal.Utilities;
using UnityEngine;

namespace Fennelia.Cartography
{
    [System.Serializable]
    public class GridSettings
    {
        public bool Enabled = true;
        public BlendSettings Normal;
        public BlendSettings Decal;
        public BlendSettings Lightmap;
        public BlendSettings LightmapGround;

        public GeneratorSettings generatorSettings;
        
        [System.Serializable]
        public struct BlendSettings
        {
            [SingleLayer] public int layer;
            public Material[] materials;
            public bool castShadows;
            public bool receiveShadows;
        }
        
        [System.Serializable]
        public struct GeneratorSettings
        {
            public float FillSize;
            public float MarkSize;
            public float OutlineSize;
            public float OutlineThickness;
            public Color lightColor;
            public Color defaultColor;
            public Color darkColor;
            public Color outlineColor;
        }
    }
}
