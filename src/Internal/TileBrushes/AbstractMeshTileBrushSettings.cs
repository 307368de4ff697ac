/*
 * Serializable render settings for one mesh brush: the layer and the two shadow flags that
 * AbstractMeshTileBrush copies onto each MeshContainer it creates.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Rendering;
using Fennelia.Cartography.Internal.Utilities;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [Serializable]
    public class AbstractMeshTileBrushSettings
    {
        [SingleLayer]
        public int layer;
        
        [Header("Shadows")]
        public bool castShadows;
        public bool receiveShadows;
    }
}
