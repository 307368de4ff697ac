/*
 * Serializable tile brush toggles; both fields start false.
 */
using System;

namespace Fennelia.Cartography
{
    [Serializable]
    public class TileBrushSettings
    {
        public bool Enabled;
        public bool ShowInEditorHierarchy;
    }
}
