/*
 * Marker attribute for serialized fields; it carries no data of its own.
 */
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
    public class LayerAttribute : PropertyAttribute
    {
    }
}
