/*
 * Gathers the chunk brushes that apply to one tile chunk and draws them. Generate reads the
 * chunk's statistics and, for each theme, type, decoration, effect, standalone decoration and
 * custom type present, pairs each brush with a predicate that picks the tiles it should cover;
 * permanent brushes are added on every call. Each brush is initialized lazily the first time it is
 * drawn. Particle brushes return GameObjects, which are parented under a per-chunk container that
 * sits below one shared parent object. Fog brushes return MeshContainers, which are collected into
 * a list that is reused by every call, so callers must consume it before calling Generate again.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Grid;
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fennelia.Cartography.Internal.ChunkBrushes
{
    public class ChunkBrushGenerator : IDisposable
    {
        private GameObject _parentContainer;
        private CartographyRenderer _map;
        private ICartographyConverter _converter;
        private ISimpleMeshGenerator _simpleMeshGenerator;
        /// <summary>
        /// Returned directly from Generate and cleared at the start of each call, so its contents
        /// are valid only until the next Generate or Dispose.
        /// </summary>
        private List<MeshContainer> _meshes = new List<MeshContainer>(32);
        /// <summary>
        /// Scratch list of brush and predicate pairs, rebuilt on every Generate call.
        /// </summary>
        private List<BrushEntry> _brushEntries = new List<BrushEntry>(32);
        /// <summary>
        /// Brushes whose Initialize has run since the last reinitialization; ReinitializeBrushes
        /// and Dispose dispose exactly these.
        /// </summary>
        private List<ChunkBrush> _initializedBrushes = new List<ChunkBrush>(32);

        public ChunkBrushGenerator(CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator simpleMeshGenerator, bool show)
        {
            _map = map;
            _converter = converter;
            _simpleMeshGenerator = simpleMeshGenerator;
            // Root object for every per-chunk container, so destroying it in Dispose also removes
            // all particle objects created under it.
            _parentContainer = new GameObject("ChunkBrush Generator");
            _parentContainer.AddComponent<BaseObject>();
            // When hidden, the generator's objects stay out of the hierarchy window and cannot be
            // edited in the inspector.
            if (!show)
            {
                _parentContainer.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable;
            }
        }

        /// <summary>
        /// After this, the next Generate calls Initialize again on each brush it uses.
        /// </summary>
        public void ReinitializeBrushes()
        {
            DisposeAllBrushes();
            _initializedBrushes.Clear();
        }

        private void DisposeAllBrushes()
        {
            for (int i = 0; i < _initializedBrushes.Count; i++)
            {
                _initializedBrushes[i].Dispose();
            }
        }

        /// <summary>
        /// A brush listed by several entries, or reached by several chunks, is initialized only
        /// once; Contains is a linear search over the list.
        /// </summary>
        private void TryInitializeBrush(ChunkBrush brush)
        {
            if (_initializedBrushes.Contains(brush))
            {
                return;
            }

            brush.Initialize();
            _initializedBrushes.Add(brush);
        }

        /// <summary>
        /// The container is stored on the chunk's handle and is created only when a particle brush
        /// actually returns an object, so a chunk drawn only by fog brushes gets none.
        /// </summary>
        private GameObject GetOrAddContainer(TileChunk chunk)
        {
            if (chunk.ChunkBrushContainer.IsValid)
            {
                return chunk.ChunkBrushContainer.Get();
            }

            var container = new GameObject("ChunkBrush Chunk " + chunk.Point);
            container.transform.SetParent(_parentContainer.transform);
            chunk.ChunkBrushContainer.Set(container);
            return container;
        }

        public List<MeshContainer> Generate(TileChunk chunk)
        {
            _meshes.Clear();
            _brushEntries.Clear();
            chunk.ChunkBrushContainer.TryClear();

            // Get themes
            for (int i = 0; i < ChunkStatistics.MaxThemeCount; i++)
            {
                // Themes absent from the chunk contribute no theme, type or decoration brushes.
                if (chunk.Statistics.GetThemeCount(i) == 0)
                {
                    continue;
                }

                byte theme = (byte)i;
                var themeBrushes = _map.GetThemeChunkBrushes(theme);
                if (themeBrushes != null)
                {
                    for (int j = 0; j < themeBrushes.Length; j++)
                    {
                        if (themeBrushes[j] != null)
                        {
                            // theme is declared inside the loop body, so each lambda captures its
                            // own copy; hoisting it out of the loop would make every predicate see
                            // the last value.
                            _brushEntries.Add(new BrushEntry(themeBrushes[j], (t => t.Theme == theme)));
                        }
                    }
                }

                // Get types
                for (int j = 1; j < ChunkStatistics.MaxTypeCount; j++)
                {
                    if (chunk.Statistics.GetTypePercent(i, j) <= 0)
                    {
                        continue;
                    }

                    byte type = (byte)j;
                    var typeBrushes = _map.GetTypeChunkBrushes((byte)i, (byte)j);
                    if (typeBrushes != null)
                    {
                        for (int n = 0; n < typeBrushes.Length; n++)
                        {
                            if (typeBrushes[n] != null)
                            {
                                // Tiles with a nonzero CustomType are excluded here and are
                                // matched only by the custom-type brushes further down.
                                _brushEntries.Add(new BrushEntry(typeBrushes[n], (t => t.Theme == theme && t.Type == type && t.CustomType == 0)));
                            }
                        }
                    }

                    // Get decorations
                    for (int k = 1; k < ChunkStatistics.MaxDecorationCount; k++)
                    {
                        if (chunk.Statistics.GetDecorationPercent(i, k) <= 0)
                        {
                            continue;
                        }

                        byte decoration = (byte)k;
                        var decorationBrushes = _map.GetDecorationChunkBrushes(theme, type, decoration);
                        if (decorationBrushes != null)
                        {
                            for (int n = 0; n < decorationBrushes.Length; n++)
                            {
                                if (decorationBrushes[n] != null)
                                {
                                    _brushEntries.Add(new BrushEntry(decorationBrushes[n], (t => t.Theme == theme && t.Type == type && t.Decoration == decoration && t.CustomType == 0)));
                                }
                            }
                        }
                    }
                }
            }

            // Get effects
            for (int i = 1; i < ChunkStatistics.MaxEffectCount; i++)
            {
                if (chunk.Statistics.GetEffectPercent(i) <= 0)
                {
                    continue;
                }

                byte effect = (byte)i;
                var effectBrushes = _map.GetEffectChunkBrushes(effect);
                if (effectBrushes != null)
                {
                    for (int n = 0; n < effectBrushes.Length; n++)
                    {
                        if (effectBrushes[n] != null)
                        {
                            _brushEntries.Add(new BrushEntry(effectBrushes[n], (t => t.Effect == effect)));
                        }
                    }
                }
            }

            // Get standalone Decorations
            for (int i = 1; i < ChunkStatistics.MaxStandaloneDecorationCount; i++)
            {
                if (chunk.Statistics.GetStandaloneDecorationPercent(i) <= 0)
                {
                    continue;
                }

                byte decoration = (byte)i;
                var standaloneDecorationBrushes = _map.GetStandaloneDecorationChunkBrushes(decoration);
                if (standaloneDecorationBrushes != null)
                {
                    for (int n = 0; n < standaloneDecorationBrushes.Length; n++)
                    {
                        if (standaloneDecorationBrushes[n] != null)
                        {
                            _brushEntries.Add(new BrushEntry(standaloneDecorationBrushes[n], (t => t.StandaloneDecoration == decoration)));
                        }
                    }
                }
            }

            // Get custom types
            for (int i = 1; i < ChunkStatistics.MaxCustomTypeCount; i++)
            {
                if (chunk.Statistics.GetCustomTypePercent(i) <= 0)
                {
                    continue;
                }

                byte customType = (byte)i;
                var customTypeBrushes = _map.GetCustomTypeChunkBrushes(customType);
                if (customTypeBrushes != null)
                {
                    for (int n = 0; n < customTypeBrushes.Length; n++)
                    {
                        if (customTypeBrushes[n] != null)
                        {
                            _brushEntries.Add(new BrushEntry(customTypeBrushes[n], (t => t.CustomType == customType)));
                        }
                    }
                }
            }

            // Get permanent ChunkBrushes
            var permBrushes = _map.GetPermanentChunkBrushes();
            if (permBrushes != null)
            {
                for (int n = 0; n < permBrushes.Length; n++)
                {
                    if (permBrushes[n] != null)
                    {
                        _brushEntries.Add(new BrushEntry(permBrushes[n], tile => true));
                    }
                }
            }

            // Generate based on entries
            for (int n = 0; n < _brushEntries.Count; n++)
            {
                var entry = _brushEntries[n];

                TryInitializeBrush(entry.Brush);

                if (entry.Brush is IParticleEffectChunkBrush particleEffectCBrush)
                {
                    GameObject container = particleEffectCBrush.Draw(chunk, entry.Function, _map, _converter, _simpleMeshGenerator);
                    // A null result means the brush found nothing to emit on this chunk, so no
                    // container is created for it.
                    if (container == null)
                    {
                        continue;
                    }
                    container.transform.SetParent(GetOrAddContainer(chunk).transform);
                    continue;
                }

                if (entry.Brush is IFogChunkBrush fogCBrush)
                {
                    // The result is added as returned, including an empty MeshContainer when the
                    // fog brush matched no tiles.
                    _meshes.Add(fogCBrush.Draw(chunk, entry.Function, _map, _converter));
                    continue;
                }
            }

            return _meshes;
        }

        /// <summary>
        /// Pairs a brush with the predicate that selects which of the chunk's tiles it draws on.
        /// </summary>
        private struct BrushEntry
        {
            public ChunkBrush Brush;
            public Func<Tile, bool> Function;

            public BrushEntry(ChunkBrush brush, Func<Tile, bool> function)
            {
                Brush = brush;
                Function = function;
            }
        }

        /// <summary>
        /// Brushes are disposed before the parent object is destroyed; both the per-chunk
        /// containers and their particle objects go with that parent.
        /// </summary>
        public void Dispose()
        {
            DisposeAllBrushes();
            DoDestroy(_parentContainer);
            _meshes.Clear();

            _parentContainer = null;
            _map = null;
        }

        /// <summary>
        /// The null test uses Unity's overloaded equality, so an already destroyed object is also
        /// skipped. Destroy is deferred to the end of the frame and is used only in play mode; in
        /// edit mode, DestroyImmediate is needed instead.
        /// </summary>
        private void DoDestroy(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(obj);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }
    }
}
