/*
 * Collects the world brushes that apply to a set of chunks and draws the particle-effect ones into
 * a fresh container. Generate sums the chunk statistics. For each theme, effect, standalone
 * decoration and custom type that occurs, and for the types and decorations under each present
 * theme, it pairs every configured brush with a predicate that selects the matching tiles.
 * Permanent brushes match every tile. Only brushes that implement IParticleEffectWorldBrush are
 * drawn, all with seed 0. The parent object lasts as long as the generator, the child container is
 * rebuilt on each Generate, and Dispose destroys both.
 */
using System;
using System.Collections.Generic;
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography.Internal.WorldBrushes
{
    public class WorldBrushGenerator: IDisposable
    {
        /// <summary>
        /// Created in the constructor and kept until Dispose. Each run's container is parented
        /// under it.
        /// </summary>
        private GameObject _parentContainer;
        private GameObject _container;
        
        private CartographyRenderer _map;
        
        private ICartographyConverter _converter;
        private ISimpleMeshGenerator _simpleMeshGenerator;

        /// <summary>
        /// Rebuilt from scratch on every Generate.
        /// </summary>
        private List<BrushEntry> _brushEntries = new List<BrushEntry>(32);
        private ChunkStatistics _combinedStatistics = ChunkStatistics.Create();

        /// <summary>
        /// Pairs a brush with the predicate that decides which tiles it paints.
        /// </summary>
        private struct BrushEntry
        {
            public WorldBrush Brush;
            public Func<Tile, bool> Function;

            public BrushEntry(WorldBrush brush, Func<Tile, bool> function)
            {
                this.Brush = brush;
                this.Function = function;
            }
        }
        
        public WorldBrushGenerator(CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator simpleMeshGenerator, bool show)
        {
            _map = map;
            _converter = converter;
            _simpleMeshGenerator = simpleMeshGenerator;
            
            _parentContainer = new GameObject("WorldBrush Generator");
            _parentContainer.AddComponent<BaseObject>();

            if (!show)
            {
                // HideAndDontSave keeps the object out of the hierarchy view and out of saved
                // scenes.
                _parentContainer.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        private void TryDestroyContainer()
        {
            if (_container != null)
            {
                DoDestroy(_container);
                _container = null;
            }
        }
        
        /// <summary>
        /// Created lazily, so a run with no particle brushes leaves no container behind.
        /// </summary>
        private GameObject GetOrAddContainer()
        {
            if (_container != null)
            {
                return _container;
            }
            
            _container = new GameObject("WorldBrush");
            _container.transform.SetParent(_parentContainer.transform);

            return _container;
        }
        
        public void Generate(TileChunk[] chunks)
        {
            _brushEntries.Clear();
            
            // The previous run's container, with its particle systems, is destroyed before new
            // ones are drawn.
            TryDestroyContainer();
            _combinedStatistics.Clear();

            for (var i = 0; i < chunks.Length; i++)
            {
                _combinedStatistics.Add(chunks[i].Statistics);
            }

            for (byte theme = 0; theme < ChunkStatistics.MaxThemeCount; theme++)
            {
                if (_combinedStatistics.GetThemeCount(theme) == 0)
                {
                    continue;
                }

                // Each lambda needs its own copy. A for-loop variable is a single variable shared
                // by all iterations, so capturing theme directly would make every predicate see
                // its final value.
                var themeByte = theme;
                var themeBrushes = _map.GetThemeWorldBrushes(theme);

                if (themeBrushes != null)
                {
                    for (var i = 0; i < themeBrushes.Length; i++)
                    {
                        if (themeBrushes[i] != null)
                        {
                            _brushEntries.Add(new BrushEntry(themeBrushes[i], (t) => t.Theme == themeByte));
                        }
                    }
                }
                
                // Types and decorations start at 1 and are looked up for every value below their
                // maximum, without the statistics check that themes get.
                for (var type = 1; type < ChunkStatistics.MaxTypeCount; type++)
                {
                    var typeByte = (byte)type;
                    var typeBrushes = _map.GetTypeWorldBrushes(theme, typeByte);

                    if (typeBrushes != null)
                    {
                        for (var i = 0; i < typeBrushes.Length; i++)
                        {
                            if (typeBrushes[i] != null)
                            {
                                _brushEntries.Add(new BrushEntry(typeBrushes[i], (t) => t.Theme == themeByte && t.Type == typeByte));
                            }
                        }
                    }
                    
                    for (byte decoration = 1; decoration < ChunkStatistics.MaxDecorationCount; decoration++)
                    {
                        var decorationByte = decoration;
                        var decorationBrushes = _map.GetDecorationWorldBrushes(theme, typeByte, decorationByte);

                        if (decorationBrushes != null)
                        {
                            for (var i = 0; i < decorationBrushes.Length; i++)
                            {
                                if (decorationBrushes[i] != null)
                                {
                                    _brushEntries.Add(new BrushEntry(decorationBrushes[i], (t) => t.Theme == themeByte && t.Type == typeByte && t.Decoration == decorationByte));
                                }
                            }
                        }
                    }
                }
            }
            
            for (byte effect = 1; effect < ChunkStatistics.MaxEffectCount; effect++)
            {
                // Effects, standalone decorations and custom types start at 1 and are skipped when
                // their combined percentage is 0 or less.
                if (_combinedStatistics.GetEffectPercent(effect) <= 0f)
                {
                    continue;
                }
                
                var effectByte = effect;
                var effectBrushes = _map.GetEffectWorldBrushes(effectByte);

                if (effectBrushes != null)
                {
                    for (var i = 0; i < effectBrushes.Length; i++)
                    {
                        if (effectBrushes[i] != null)
                        {
                            _brushEntries.Add(new BrushEntry(effectBrushes[i], (t) => t.Effect == effectByte));
                        }
                    }
                }
            }
            
            for (byte standAlone = 1; standAlone < ChunkStatistics.MaxStandaloneDecorationCount; standAlone++)
            {
                if (_combinedStatistics.GetStandaloneDecorationPercent(standAlone) <= 0f)
                {
                    continue;
                }
                
                var standAloneByte = standAlone;
                var decorationBrushes = _map.GetStandaloneDecorationWorldBrushes(standAloneByte);

                if (decorationBrushes != null)
                {
                    for (var i = 0; i < decorationBrushes.Length; i++)
                    {
                        if (decorationBrushes[i] != null)
                        {
                            _brushEntries.Add(new BrushEntry(decorationBrushes[i], (t) => t.StandaloneDecoration == standAloneByte));
                        }
                    }
                }
            }

            for (byte custom = 1; custom < ChunkStatistics.MaxCustomTypeCount; custom++)
            {
                if (_combinedStatistics.GetCustomTypePercent(custom) <= 0f)
                {
                    continue;
                }
                
                var customTypeByte = custom;
                var customTypeBrushes = _map.GetCustomTypeWorldBrushes(customTypeByte);
                
                if (customTypeBrushes != null)
                {
                    for (var i = 0; i < customTypeBrushes.Length; i++)
                    {
                        if (customTypeBrushes[i] != null)
                        {
                            _brushEntries.Add(new BrushEntry(customTypeBrushes[i], (t) => t.CustomType == customTypeByte));
                        }
                    }
                }
            }


            // Permanent brushes are added whatever the statistics say, and their predicate accepts
            // every tile.
            var permanentBrushes = _map.GetPermanentWorldBrushes();

            for (var i = 0; i < permanentBrushes.Length; i++)
            {
                _brushEntries.Add(new BrushEntry(permanentBrushes[i], _ => true));
            }
            
            // Brushes are drawn in the order they were collected. Entries that do not implement
            // the particle interface are collected but not drawn here.
            for (var i = 0; i < _brushEntries.Count; i++)
            {
                var brushEntry = _brushEntries[i];

                if (brushEntry.Brush is IParticleEffectWorldBrush particleEffectWorldBrush)
                {
                    particleEffectWorldBrush.Draw(brushEntry.Function, _map, _converter, _simpleMeshGenerator, GetOrAddContainer().transform,
                        randomSeed: 0u);
                }
            }
        }

        public void Dispose()
        {
            // DoDestroy ignores null, so Dispose works whether or not Generate ever created a
            // container.
            DoDestroy(_container);
            DoDestroy(_parentContainer);
            _parentContainer = null;
            _container = null;
            _map = null;
        }
        
        private void DoDestroy(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }
            
            // Destroy is deferred to the end of the frame in play mode. In edit mode
            // DestroyImmediate is needed, because Destroy cannot be used there.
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
