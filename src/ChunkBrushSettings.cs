/*
 * Serializable holder of two flags, Enabled and ShowInEditorHierarchy.
 */
namespace Fennelia.Cartography
{
    [System.Serializable]
    public class ChunkBrushSettings
    {
        public bool Enabled;
        public bool ShowInEditorHierarchy;
    }
}
