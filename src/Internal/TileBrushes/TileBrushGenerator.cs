/*
 * Turns the tiles of one chunk into brush output: meshes from mesh and line brushes, and prefab
 * instances under a per-chunk container. Generate walks the chunk row by row. Before each row it
 * feeds row-wide masks and elevations to the line brushes found on that row. Then, for each tile,
 * it collects the renderer's brushes, expands LOD brushes, seeds randomness and draws each one.
 * Brush initialization is remembered across Generate calls until ReinitializeBrushes; the mesh
 * list and other scratch lists are cleared and reused on each call.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    public class TileBrushGenerator : System.IDisposable
    {
        /// <summary>
        /// Root object; every chunk container from GetOrAddContainer is parented under it.
        /// </summary>
        private GameObject _parentContainer;
        private CartographyRenderer _renderer;
        private ICartographyConverter _converter;
        /// <summary>
        /// Row buffers sized to the renderer's full width. They are refilled for each line-brush
        /// entry in FindUniqueBrushesOnLineAndInitialize and passed to NewLine.
        /// </summary>
        private bool[] _lineValues;
        private byte[] _lineElevations;
        private byte[] _variations;
        private TileBrushCanvas _canvas;
        /// <summary>
        /// Used for every brush that is not picked through an LOD brush; LOD picks bring their own
        /// modifier.
        /// </summary>
        private TileBrush.Modifier _defaultModifier;

        /// <summary>
        /// Only forgets which brushes were initialized; each brush runs Initialize again the next
        /// time TryDrawBrush reaches it.
        /// </summary>
        public void ReinitializeBrushes()
        {
            _initializedBrushes.Clear();
        }

        /// <summary>
        /// Returned by Generate and cleared at the start of the next call, so callers must use or
        /// copy it before generating another chunk.
        /// </summary>
        private List<MeshContainer> _meshes = new List<MeshContainer>(32);
        private List<TileBrush> _brushList = new List<TileBrush>(32);
        /// <summary>
        /// Mesh and line brushes drawn during the current Generate; their CreateMeshes results fill
        /// _meshes at the end.
        /// </summary>
        private List<IMeshTileBrush> _usedMeshBrushes = new List<IMeshTileBrush>(32);
        /// <summary>
        /// Persists across Generate calls, so a brush is initialized only once until
        /// ReinitializeBrushes.
        /// </summary>
        private List<TileBrush> _initializedBrushes = new List<TileBrush>(32);
        private List<LineBrushData> _lineBrushes = new List<LineBrushData>(32);

        public TileBrushGenerator(ICartographyConverter converter, CartographyRenderer renderer, int2 chunkSize, bool show)
        {
            _renderer = renderer;
            _converter = converter;
            _lineValues = new bool[_renderer.Width];
            _lineElevations = new byte[_renderer.Width];
            _variations = new byte[_renderer.Width];

            _parentContainer = new GameObject("TileBrush Generator");
            _parentContainer.AddComponent<BaseObject>();
            if (!show)
            {
                _parentContainer.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable;
            }

            // Built for the chunk size and refreshed for each chunk at the start of Generate.
            _canvas = new TileBrushCanvas(renderer, chunkSize);

            _defaultModifier = new TileBrush.Modifier()
            {
                scale = 1,
                amount = 1,
            };
        }

        /// <summary>
        /// Creates the chunk's container lazily, the first time a mesh or prefab brush draws for
        /// it. It is stored on the chunk, so later draws reuse it while the handle stays valid.
        /// </summary>
        private GameObject GetOrAddContainer(TileChunk chunk)
        {
            if (chunk.TileBrushContainer.IsValid)
            {
                return chunk.TileBrushContainer.Get();
            }

            GameObject parent = new GameObject("TileBrush Chunk " + chunk.Point);
            parent.transform.SetParent(_parentContainer.transform);

            chunk.TileBrushContainer.Set(parent);

            return parent;
        }

        public List<MeshContainer> Generate(TileChunk chunk)
        {
            _meshes.Clear();
            _brushList.Clear();
            _usedMeshBrushes.Clear();

            chunk.TileBrushContainer.TryClear();

            _canvas.Update(chunk);

            var quality = CartographyConstants.quality;
            for (int y = 0; y < chunk.Size.y; y++)
            {
                // Row preparation happens before any tile on the row is drawn, so line brushes
                // receive NewLine for row y before their DrawLine calls on that row.
                FindUniqueBrushesOnLineAndInitialize(chunk.Point.y + y, chunk.Point.x, chunk.Size.x);

                for (int x = 0; x < chunk.Size.x; x++)
                {
                    Tile tile = _renderer.GetTile(chunk.Point + new int2(x, y));

                    // This order sets draw order and brush indices. Effect and bridge brushes come
                    // always. Only when the tile allows brushes do water brushes follow, then
                    // either the standalone decoration alone or the custom-type or type brushes
                    // followed by decoration brushes.
                    _brushList.Clear();
                    _brushList.AddRange(_renderer.GetEffectTileBrushes(tile.Effect));
                    _brushList.AddRange(_renderer.GetBridgeTileBrushes(tile.Bridge));

                    if (tile.AllowBrushes)
                    {
                        if (tile.Water > 0)
                        {
                            _brushList.AddRange(_renderer.GetWaterTileBrushes(tile.Theme, tile.Water));
                        }

                        if (tile.StandaloneDecoration > 0)
                        {
                            _brushList.AddRange(_renderer.GetStandaloneDecorationTileBrushes(tile.StandaloneDecoration));
                        }
                        else
                        {
                            if (tile.CustomType > 0)
                            {
                                _brushList.AddRange(_renderer.GetCustomTypeTileBrushes(tile.CustomType));
                            }
                            else
                            {
                                _brushList.AddRange(_renderer.GetTypeTileBrushes(tile.Theme, tile.Type));
                            }
                            _brushList.AddRange(_renderer.GetDecorationTileBrushes(tile.Theme, tile.Type, tile.Decoration));
                        }
                    }

                    for (int i = 0; i < _brushList.Count; i++)
                    {
                        TileBrush brush = _brushList[i];
                        if (brush == null)
                        {
                            continue;
                        }

                        // An LOD brush is never drawn itself; it picks a set of brushes and a
                        // modifier for this tile, and a null pick draws nothing.
                        if (brush is IPlayableAreaLodBrush lodTileBrush)
                        {
                            ILodSettings lod = lodTileBrush.GetBrush(tile, _converter);

                            if (lod == null)
                            {
                                continue;
                            }

                            for (int j = 0; j < lod.brushes.Length; j++)
                            {
                                TileBrush lodBrush = lod.brushes[j];
                                // The index within the LOD set serves as the brush index for
                                // seeding.
                                TryDrawBrush(lodBrush, tile, chunk, lod.modifier, x, j, quality);
                            }

                            continue;
                        }

                        TryDrawBrush(brush, tile, chunk, _defaultModifier, x, i, quality);
                    }
                }
            }

            // Meshes are built once per used brush after the whole chunk is drawn, in the order
            // the brushes were first used.
            for (int i = 0; i < _usedMeshBrushes.Count; i++)
            {
                _meshes.AddRange(_usedMeshBrushes[i].CreateMeshes());
            }

            return _meshes;
        }

        private void TryDrawBrush(TileBrush brush, Tile tile, TileChunk chunk, TileBrush.Modifier modifier, int x, int brushIndex, CartographyQuality quality)
        {
            TryInitializeBrush(brush);

            // The seed is offset by 1024 per brush index; e.g. a tile seed of 5 and index 2 give
            // 2053. Unity's global Random and the converter receive the same value, as int and as
            // uint.
            long seed = tile.GetRandomSeed(brush.AllowVariations) + brushIndex * 1024;
            UnityEngine.Random.InitState((int)seed);
            _converter.SetRandomSeed((uint)seed);

            // Checks run in the order line, simple mesh, prefab, so a brush matching several
            // interfaces uses only the first. A brush matching none is initialized and seeded but
            // draws nothing.
            if (brush is ILineTileBrush lineBrush)
            {
                // Line brushes take the absolute column, chunk.Point.x + x, in line with the
                // full-width row data they got through NewLine.
                lineBrush.DrawLine(tile, _converter, chunk.Point.x + x, modifier);
                TryAddUsedMeshBrush(lineBrush);
                return;
            }

            if (brush is ISimpleMeshTileBrush meshBrush)
            {
                meshBrush.Draw(tile, _converter, _renderer, _canvas, modifier, quality, GetOrAddContainer(chunk).transform);
                TryAddUsedMeshBrush(meshBrush);
                return;
            }

            if (brush is IPrefabTileBrush prefabBrush)
            {
                // Prefab brushes spawn into the chunk container and add nothing to _meshes.
                prefabBrush.Draw(tile, _converter, _renderer, GetOrAddContainer(chunk).transform, modifier);
                return;
            }
        }

        private void TryInitializeBrush(TileBrush brush)
        {
            // The lookup is linear in the number of brushes initialized so far.
            if (_initializedBrushes.Contains(brush))
            {
                return;
            }

            brush.Initialize();
            _initializedBrushes.Add(brush);
        }

        private void TryAddUsedMeshBrush(IMeshTileBrush brush)
        {
            if (!_usedMeshBrushes.Contains(brush))
            {
                _usedMeshBrushes.Add(brush);
            }
        }

        /// <summary>
        /// For row y, collects the type, decoration, effect and standalone decoration brushes
        /// across the chunk's columns and expands LOD brushes. It keeps each category's line
        /// brushes and sends them whole-row data through NewLine.
        /// </summary>
        private void FindUniqueBrushesOnLineAndInitialize(int y, int xStart, int xSize)
        {
            // Row-based value handed to every NewLine call for this row; e.g. row 3 gives 30000.
            int offset = y * 10000;
            List<LineBrushData> types = new List<LineBrushData>();
            List<LineBrushData> decorations = new List<LineBrushData>();
            List<LineBrushData> effects = new List<LineBrushData>();
            List<LineBrushData> standaloneDecorations = new List<LineBrushData>();

            for (int x = xStart; x < xStart + xSize; x++)
            {
                Tile tile = _renderer.GetTile(new int2(x, y));

                List<TileBrush> typeBrushes = _renderer.GetTypeTileBrushes(tile.Theme, tile.Type).ToList();
                // The loop reads Count on each pass, so brushes appended from an LOD pick are
                // checked too and expanded if they are LOD brushes themselves.
                for (int i = 0; i < typeBrushes.Count; i++)
                {
                    if (typeBrushes[i] is IPlayableAreaLodBrush lodTileBrush)
                    {
                        // A null LOD pick adds nothing, as Generate skips it.
                        typeBrushes.AddRange(lodTileBrush.GetBrush(tile, _converter)?.brushes ?? new TileBrush[0]);
                    }
                }

                List<TileBrush> decorationBrushes = _renderer.GetDecorationTileBrushes(tile.Theme, tile.Type, tile.Decoration).ToList();
                for (int i = 0; i < decorationBrushes.Count; i++)
                {
                    if (decorationBrushes[i] is IPlayableAreaLodBrush lodTileBrush)
                    {
                        decorationBrushes.AddRange(lodTileBrush.GetBrush(tile, _converter)?.brushes ?? new TileBrush[0]);
                    }
                }

                List<TileBrush> effectBrushes = _renderer.GetEffectTileBrushes(tile.Effect).ToList();
                for (int i = 0; i < effectBrushes.Count; i++)
                {
                    if (effectBrushes[i] is IPlayableAreaLodBrush lodTileBrush)
                    {
                        effectBrushes.AddRange(lodTileBrush.GetBrush(tile, _converter)?.brushes ?? new TileBrush[0]);
                    }
                }

                List<TileBrush> standaloneDecorationBrushes = _renderer.GetStandaloneDecorationTileBrushes(tile.StandaloneDecoration).ToList();
                for (int i = 0; i < standaloneDecorationBrushes.Count; i++)
                {
                    if (standaloneDecorationBrushes[i] is IPlayableAreaLodBrush lodTileBrush)
                    {
                        standaloneDecorationBrushes.AddRange(lodTileBrush.GetBrush(tile, _converter)?.brushes ?? new TileBrush[0]);
                    }
                }

                // An entry is added whenever the tile has any brushes in the category, even if
                // none are line brushes; that leaves an empty array and no NewLine calls.
                if (typeBrushes.Count > 0)
                {
                    types.Add(new LineBrushData(tile.Type, typeBrushes
                        .Where(brush => brush is ILineTileBrush)
                        .Cast<ILineTileBrush>()
                        .ToArray()));
                }

                if (decorationBrushes.Count > 0)
                {
                    decorations.Add(new LineBrushData(tile.Decoration, decorationBrushes
                        .Where(brush => brush is ILineTileBrush)
                        .Cast<ILineTileBrush>()
                        .ToArray()));
                }

                if (effectBrushes.Count > 0)
                {
                    effects.Add(new LineBrushData(tile.Effect, effectBrushes
                        .Where(brush => brush is ILineTileBrush)
                        .Cast<ILineTileBrush>()
                        .ToArray()));
                }

                if (standaloneDecorationBrushes.Count > 0)
                {
                    standaloneDecorations.Add(new LineBrushData(tile.StandaloneDecoration, standaloneDecorationBrushes
                        .Where(brush => brush is ILineTileBrush)
                        .Cast<ILineTileBrush>()
                        .ToArray()));
                }
            }

            // Variations cover the renderer's full width, not only the chunk's columns, and every
            // NewLine call for this row shares them.
            for (int x = 0; x < _variations.Length; x++)
            {
                _variations[x] = _renderer.GetVariation(new int2(x, y));
            }

            types = types.Select(p => new LineBrushData(p.Type, p.Brushes)).GroupBy(p => new { p.Type, p.Brushes }, p => p).Select(g => g.First()).ToList();
            for (int i = 0; i < types.Count; i++)
            {
                LineBrushData brushData = types[i];

                for (int x = 0; x < _lineValues.Length; x++)
                {
                    int2 point = new int2(x, y);
                    // The mask marks every column on the row whose type equals the entry's value,
                    // across the whole width.
                    _lineValues[x] = _renderer.GetType(point) == brushData.Type;
                    // Water tiles count as two elevation steps lower; every tile is raised by 2, so
                    // water at elevation 0 or 1 stays lowest instead of wrapping the byte to 254.
                    _lineElevations[x] = (byte)(_renderer.GetElevation(point) + (_renderer.GetWater(point) > 0 ? 0 : 2));
                }

                // The buffers are rewritten for the next entry, so after NewLine returns they no
                // longer hold this entry's row.
                for (int j = 0; j < brushData.Brushes.Length; j++)
                {
                    brushData.Brushes[j].NewLine(_lineValues, _lineElevations, _variations, offset);
                }
            }

            decorations = decorations.Select(p => new LineBrushData(p.Type, p.Brushes)).GroupBy(p => new { p.Type, p.Brushes }, p => p).Select(g => g.First()).ToList();
            for (int i = 0; i < decorations.Count; i++)
            {
                LineBrushData brushData = decorations[i];

                for (int x = 0; x < _lineValues.Length; x++)
                {
                    int2 point = new int2(x, y);
                    // Same steps as for types, matching on the decoration value instead.
                    _lineValues[x] = _renderer.GetDecoration(point) == brushData.Type;
                    _lineElevations[x] = (byte)(_renderer.GetElevation(point) + (_renderer.GetWater(point) > 0 ? 0 : 2));
                }

                for (int j = 0; j < brushData.Brushes.Length; j++)
                {
                    brushData.Brushes[j].NewLine(_lineValues, _lineElevations, _variations, offset);
                }
            }

            effects = effects.Select(p => new LineBrushData(p.Type, p.Brushes)).GroupBy(p => new { p.Type, p.Brushes }, p => p).Select(g => g.First()).ToList();
            for (int i = 0; i < effects.Count; i++)
            {
                LineBrushData brushData = effects[i];

                for (int x = 0; x < _lineValues.Length; x++)
                {
                    int2 point = new int2(x, y);
                    // Same steps, matching on the effect value.
                    _lineValues[x] = _renderer.GetEffect(point) == brushData.Type;
                    _lineElevations[x] = (byte)(_renderer.GetElevation(point) + (_renderer.GetWater(point) > 0 ? 0 : 2));
                }

                for (int j = 0; j < brushData.Brushes.Length; j++)
                {
                    brushData.Brushes[j].NewLine(_lineValues, _lineElevations, _variations, offset);
                }
            }

            standaloneDecorations = standaloneDecorations.Select(p => new LineBrushData(p.Type, p.Brushes)).GroupBy(p => new { p.Type, p.Brushes }, p => p).Select(g => g.First()).ToList();
            for (int i = 0; i < standaloneDecorations.Count; i++)
            {
                LineBrushData brushData = standaloneDecorations[i];

                for (int x = 0; x < _lineValues.Length; x++)
                {
                    int2 point = new int2(x, y);
                    // Same steps, matching on the standalone decoration value.
                    _lineValues[x] = _renderer.GetStandaloneDecoration(point) == brushData.Type;
                    _lineElevations[x] = (byte)(_renderer.GetElevation(point) + (_renderer.GetWater(point) > 0 ? 0 : 2));
                }

                for (int j = 0; j < brushData.Brushes.Length; j++)
                {
                    brushData.Brushes[j].NewLine(_lineValues, _lineElevations, _variations, offset);
                }
            }
        }

        /// <summary>
        /// Pairs one tile's value in a category with that tile's line brushes in the same category.
        /// </summary>
        private struct LineBrushData
        {
            public byte Type;
            public ILineTileBrush[] Brushes;

            public LineBrushData(byte type, ILineTileBrush[] brushes)
            {
                Type = type;
                Brushes = brushes;
            }
        }

        public void Dispose()
        {
            // Destroying the root also removes every chunk container parented under it.
            DoDestroy(_parentContainer);
            _parentContainer = null;

            if (_brushList != null)
            {
                // _brushList holds the brushes gathered for the most recent tile; those are the
                // ones disposed here.
                foreach (TileBrush brush in _brushList)
                {
                    if (brush != null)
                    {
                        brush.Dispose();
                    }
                }
                _brushList.Clear();
                _brushList = null;
            }
            _meshes.Clear();
            _meshes = null;

            _usedMeshBrushes.Clear();
            _usedMeshBrushes = null;

            _initializedBrushes.Clear();
            _initializedBrushes = null;

            _lineBrushes.Clear();
            _lineBrushes = null;

            _renderer = null;
            _lineValues = null;
            _lineElevations = null;
            _variations = null;

            _canvas.Dispose();
        }

        private void DoDestroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            // Destroy is deferred to the end of the frame and belongs to play mode; in edit mode
            // DestroyImmediate is used instead.
            if (Application.isPlaying)
            {
                Object.Destroy(obj);
                return;
            }

            Object.DestroyImmediate(obj);
        }
    }
}
