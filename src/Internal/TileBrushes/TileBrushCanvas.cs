using System;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes {
    /// <summary>
    /// Rasterises the roads of one chunk into a bitmap at 16 pixels per tile. Values are looked up
    /// by world x and z without lean.
    /// </summary>
    public class TileBrushCanvas : IDisposable {
        private const int PIXELS_PER_TILE = 16;
        private const float ROAD_THICKNESS = 4.0f;

        private CartographyRenderer _renderer;
        private BitmapCanvas _canvas;
        private TileChunk _chunk;
        private float3 _origin;
        private int2 _chunkSize;

        public TileBrushCanvas(CartographyRenderer renderer, int2 chunkSize) {
            _renderer = renderer;
            _chunkSize = chunkSize;
            // One extra pixel per axis holds the far edge, which maps to exactly size * 16.
            _canvas = new BitmapCanvas(_chunkSize.x * PIXELS_PER_TILE + 1, _chunkSize.y * PIXELS_PER_TILE + 1);
        }

        public void Update(TileChunk chunk) {
            _chunk = chunk;
            _origin = _renderer.GetTile(chunk.Point).worldPositionWithoutLean;
            _canvas.Clear();

            // The inclusive bounds walk one tile past the chunk, so roads that cross into the next
            // chunk are drawn up to the edge.
            for (int x = 0; x <= chunk.Size.x; x++) {
                for (int y = 0; y <= chunk.Size.y; y++) {
                    var tile = _renderer.GetTile(chunk.Point + new int2(x, y));
                    DrawTile(tile);
                }
            }
        }

        private void DrawTile(Tile tile) {
            TryDrawRoad(tile);
        }

        private void TryDrawRoad(Tile tile) {
            if (tile.Road == 0) return;

            var neighbours = _renderer.GetNeighbours(tile);

            foreach (var neighbour in neighbours) {
                if (neighbour.Road > 0) {
                    _canvas.DrawLine(TileToCanvas(tile.worldPositionWithoutLean), TileToCanvas(neighbour.worldPositionWithoutLean), ROAD_THICKNESS);
                }
            }
        }

        /// <summary>
        /// Takes a world position without lean. Example: on a square map a chunk at (32,0) of size
        /// 16 maps the tile at world x 40, z 0 to (128,0). The divide and multiply reduce to
        /// (position - origin) * 16, the origin being the chunk's first tile.
        /// </summary>
        private int2 TileToCanvas(float3 position) {
            var x = position.x;
            var y = position.z;

            x -= _origin.x;
            y -= _origin.z;
            x /= _chunkSize.x;
            y /= _chunkSize.y;
            x *= _chunkSize.x * PIXELS_PER_TILE;
            y *= _chunkSize.y * PIXELS_PER_TILE;

            return new int2(Mathf.RoundToInt(x), Mathf.RoundToInt(y));
        }

        public float GetValue(float x, float y) {
            x -= _origin.x;
            y -= _origin.z;
            x /= _chunkSize.x;
            y /= _chunkSize.y;
            // Clamping makes lookups outside the chunk read its border pixels.
            x = Mathf.Clamp01(x);
            y = Mathf.Clamp01(y);
            x *= _chunkSize.x * PIXELS_PER_TILE;
            y *= _chunkSize.y * PIXELS_PER_TILE;
            return _canvas.GetValue(Mathf.RoundToInt(x), Mathf.RoundToInt(y));
        }

        /// <summary>
        /// Drops the references, after which Update and GetValue can no longer be used.
        /// </summary>
        public void Dispose() {
            _renderer = null;
            _chunk = null;
            _canvas = null;
        }
    }
}
