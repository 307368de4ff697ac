/*
 * Empty component; its SelectionBase attribute makes clicks in the scene select this object.
 */
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
    [SelectionBase]
    public class BaseObject : MonoBehaviour
    {
    }
}
