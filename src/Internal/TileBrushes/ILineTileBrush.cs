/*
 * Mesh tile brush with a NewLine call that takes value, elevation and variation arrays plus a
 * seed, and a DrawLine call that takes a tile and an index.
 */
using Fennelia.Cartography;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes {
    public interface ILineTileBrush : IMeshTileBrush {
        void NewLine(bool[] values, byte[] elevations, byte[] variations, int randomSeed);
        void DrawLine(Tile tile, ICartographyConverter converter, int index, TileBrush.Modifier modifier);
    }
}
