/*
 * Returns the neighbouring points of a given point as an array.
 */
namespace Fennelia.Cartography {
    public interface INeighbourProvider {
        Unity.Mathematics.int2[] GetNeighboursOf (Unity.Mathematics.int2 point);
    }
}
