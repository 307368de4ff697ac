/*
 * Serializable world brush toggles; Enabled starts true, hierarchy visibility false.
 */
using System;

namespace Fennelia.Cartography
{
    [Serializable]
    public class WorldBrushSettings
    {
        public bool Enabled = true;
        public bool ShowInEditorHierarchy;
    }
}
