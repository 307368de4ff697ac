/*
 * Abstract ScriptableObject base for world brushes, holding only a description.
 */
using UnityEngine;

namespace Fennelia.Cartography
{
    public abstract class WorldBrush : ScriptableObject
    {
        [Header("World Brush")]
        [SerializeField] private string _description;
    }
}
