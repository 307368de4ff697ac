/*
 * Serializable plain fields for a minimap: map size, texture size, texture filtering and hierarchy
 * visibility.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography
{
    [Serializable]
    public class MinimapSettings
    {
        public int MapSize;
        public int TextureSize;
        public FilterMode FilterMode;
        public bool ShowInEditorHierarchy;
    }
}
