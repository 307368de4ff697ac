/*
 * Draws a chunk into a mesh container, given a tile predicate plus the renderer and converter used
 * while drawing.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Effects;
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography.Internal.ChunkBrushes
{
    public interface IFogChunkBrush
    {
        public MeshContainer Draw(TileChunk chunk, Func<Tile, bool> method,
            CartographyRenderer map, ICartographyConverter converter);
    }
}
