/*
 * Splits a rectangular map into a grid of chunks, tracks which chunks need rebuilding, and spreads
 * those rebuilds over frames within a per-frame time budget. Callers mark chunks dirty through
 * Update, either for all chunks or for those around given points, or they queue forced rebuilds
 * along a line or over the whole map. Render then works through the forced queues first, runs
 * frustum culling, rebuilds dirty handled chunks while time remains and draws their meshes. The
 * update callback does the actual rebuild of a chunk, and a shared counter of dirty chunks backs
 * isDirty. The static quality-changed event marks every chunk dirty until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Common.Internal;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Common
{
    /// <summary>
    /// Grid cell of the map: Point is its lower corner in map coordinates and Size its extent,
    /// which is smaller than the chunk size only in the last column or row.
    /// </summary>
    public class Chunk : ICullable
    {
        /// <summary>
        /// Set when the chunk needs a rebuild; ChunkManager clears it once the update callback has
        /// run for the chunk.
        /// </summary>
        public bool IsDirty;
        public int RandomSeed;
        public int2 Point;
        public int2 Size;
        public List<MeshContainer> Meshes;

        public bool IsVisible { get; set; }
        public Bounds Bounds { get; set; }

        /// <summary>
        /// Converts a cell offset inside the chunk to map coordinates, e.g. Point (32,64) with
        /// local (3,1) gives (35,65).
        /// </summary>
        public int2 LocalToGlobal(int2 local)
        {
            return Point + local;
        }
    }

    /// <summary>
    /// One forced rebuild request: the grid positions of chunks still to rebuild, plus the callback
    /// invoked once that queue is empty.
    /// </summary>
    public class ForceUpdateEntry
    {
        public Action Callback;
        public Queue<int2> LocationQueue = new Queue<int2>();
    }

    /// <summary>
    /// T needs a parameterless constructor because the manager creates every chunk itself.
    /// </summary>
    public class ChunkManager<T>: IDisposable where T: Chunk, new()
    {
        /// <summary>
        /// Cells added on each side of a chunk's culling bounds, so the bounds are 4 cells wider
        /// than the chunk along each axis.
        /// </summary>
        private const int CHUNK_BOUNDS_PADDING = 2;
        private const int CHUNK_PADDING = 0;
        private const int HALF_CHUNK_PADDING = 0;

        private readonly FrustumCulling _culling;
        private readonly Camera _camera;
        private readonly ICartographyConverter _converter;
        private readonly float3 _renderOffset = new float3(0,0, 0);
        private readonly int2 _chunkCount;
        private readonly int2 _chunkSize;
        private readonly int _chunkHeight;
        private readonly int _layer;
        private readonly Action<T> _updateCallback;
        private readonly Action _updateCompleteCallback;
        private readonly Action<T, bool> _cullingCallback;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly List<ForceUpdateEntry> _forceUpdateEntries = new List<ForceUpdateEntry>();
        /// <summary>
        /// Number of chunks with IsDirty set; the marking and rebuild paths keep it in step, and
        /// isDirty reads it.
        /// </summary>
        private int _dirtyChunkCount;

        /// <summary>
        /// Pending whole-map forced update; while it is set, Render treats every chunk as visible.
        /// </summary>
        private Action _fullForceUpdateCompleteCallback;

        public ChunkManager(Camera camera, ICartographyConverter converter, int2 chunkSize, int chunkHeight, int layer, Action<T> updateCallback, Action updateCompleteCallback, Action<T,bool> cullingCallback)
        {
            if (math.any(converter.WorldSize <= 0))
                throw new InvalidOperationException("The world size needs exceed zero");

            if (math.any(chunkSize <= 0))
                throw new InvalidOperationException("The size of chunks needs to exceed zero");

            _camera = camera;
            _converter = converter;

            _chunkSize = chunkSize;
            _chunkHeight = chunkHeight;

            _layer = layer;

            _updateCallback = updateCallback;
            _updateCompleteCallback = updateCompleteCallback;

            _cullingCallback = cullingCallback;

            // Rounds up so a partial strip at the far edge still gets a chunk, e.g. a width of 100
            // with chunk size 32 gives 4 columns.
            _chunkCount = new int2(
                (int)math.ceil(converter.WorldSize.x / (float)chunkSize.x),
                (int)math.ceil(converter.WorldSize.y / (float)chunkSize.y)
            );

            _culling = new FrustumCulling(_chunkCount.x * _chunkCount.y);

            // Size of the last column and row: the full chunk size when the world divides evenly,
            // otherwise the remainder, e.g. 100 - 3 * 32 = 4.
            int2 edgeSize = new int2(
                _chunkCount.x * chunkSize.x == converter.WorldSize.x
                    ? chunkSize.x
                    : converter.WorldSize.x - ((_chunkCount.x - 1) * chunkSize.x),
                _chunkCount.y * chunkSize.y == converter.WorldSize.y
                    ? chunkSize.y
                    : converter.WorldSize.y - ((_chunkCount.y - 1) * chunkSize.y)
            );

            List<T> chunks = new List<T>();

            // x is the outer loop and y the inner, so chunk (x, y) lands at index x * countY + y,
            // which GetChunk relies on.
            for (int i = 0; i < _chunkCount.x; i++)
            {
                for (int j = 0; j < _chunkCount.y; j++)
                {
                    T chunk = new T
                    {
                        Point = new int2(i * chunkSize.x - CHUNK_PADDING, j * chunkSize.y - CHUNK_PADDING),
                        RandomSeed = CartographyRenderer.GetRandomSeed(i, j),
                        Size = new int2(i == _chunkCount.x - 1 ? edgeSize.x : chunkSize.x,
                            j == _chunkCount.y - 1 ? edgeSize.y : chunkSize.y),
                        Meshes = new List<MeshContainer>(8)
                    };

                    chunk.Bounds = GetBounds(chunk.Point, chunk.Size);

                    chunks.Add(chunk);
                }
            }

            All = chunks.ToArray();

            CartographyConstants.onQualityChanged += HandleQualityChanged;
        }

        public T[] All { get; }

        public void Update()
        {
            UpdateChunks(All);
        }

        /// <summary>
        /// Marks the chunk under the point and any chunk touched by its eight neighbouring cells,
        /// so an edit on a chunk border also rebuilds the chunk next to it.
        /// </summary>
        public void Update(int2 point)
        {
            List<T> list = new List<T>();

            PointToChunks(point, list);

            // Several neighbouring cells can fall in the same chunk, so duplicates are removed
            // before marking.
            UpdateChunks(list.Distinct().ToArray());
        }

        public void Update(int2[] points)
        {
            List<T> list = new List<T>();

            for (int i = 0; i < points.Length; i++)
                PointToChunks(points[i], list);

            UpdateChunks(list.Distinct().ToArray());
        }

        /// <summary>
        /// Only marks chunks; rebuilds happen later in Render. The completion callback runs right
        /// after marking, before any chunk has been rebuilt.
        /// </summary>
        private void UpdateChunks(T[] chunks)
        {
            for (int i = 0; i < chunks.Length; i++)
            {
                // Counted once, however often a chunk is marked before its rebuild.
                if (!chunks[i].IsDirty)
                    _dirtyChunkCount++;

                chunks[i].IsDirty = true;
            }

            _updateCompleteCallback?.Invoke();
        }

        private void UpdateChunk(T chunk)
        {
            _updateCallback?.Invoke(chunk);

            // A chunk queued by two forced updates is rebuilt twice but counted once.
            if (chunk.IsDirty)
                _dirtyChunkCount--;

            chunk.IsDirty = false;

            if (_dirtyChunkCount < 0)
                _dirtyChunkCount = 0;
        }

        /// <summary>
        /// No range check is done, so callers must pass a position inside the grid.
        /// </summary>
        private T GetChunk(int2 chunkPoint)
        {
            return All[chunkPoint.x * _chunkCount.y + chunkPoint.y];
        }

        /// <summary>
        /// The point's own chunk is looked up without a range check, so the point must lie inside
        /// the world; neighbours outside the grid are skipped.
        /// </summary>
        private void PointToChunks(int2 worldPoint, List<T> list)
        {
            worldPoint.x += CHUNK_PADDING;
            worldPoint.y += CHUNK_PADDING;

            int2 origin = new int2((int)math.floor(worldPoint.x / (float)_chunkSize.x), (int)math.floor(worldPoint.y / (float)_chunkSize.y));

            list.Add(GetChunk(WorldToChunk(worldPoint)));

            TryAddChunkAt(origin, worldPoint + new int2( 0,  1), list);
            TryAddChunkAt(origin, worldPoint + new int2( 1,  1), list);
            TryAddChunkAt(origin, worldPoint + new int2( 1,  0), list);
            TryAddChunkAt(origin, worldPoint + new int2( 1, -1), list);
            TryAddChunkAt(origin, worldPoint + new int2( 0, -1), list);
            TryAddChunkAt(origin, worldPoint + new int2(-1, -1), list);
            TryAddChunkAt(origin, worldPoint + new int2(-1,  0), list);
            TryAddChunkAt(origin, worldPoint + new int2(-1,  1), list);
        }

        /// <summary>
        /// Adds the chunk holding a neighbouring cell unless it is the point's own chunk or lies
        /// outside the grid.
        /// </summary>
        private void TryAddChunkAt(int2 origin, int2 worldPoint, List<T> list)
        {
            int2 point = WorldToChunk(worldPoint);

            if (math.all(point == origin))
                return;

            if (point.x >= 0 && point.x < _chunkCount.x && point.y >= 0 && point.y < _chunkCount.y)
                list.Add(GetChunk(point));
        }

        /// <summary>
        /// Floors rather than truncates, so negative coordinates map to chunk -1 instead of 0 (e.g.
        /// -1 / 32 floors to -1), which the range checks then reject.
        /// </summary>
        private int2 WorldToChunk(int2 worldPoint)
        {
            return new int2((int)math.floor(worldPoint.x / (float)_chunkSize.x), (int)math.floor(worldPoint.y / (float)_chunkSize.y));
        }

        /// <summary>
        /// Bounds are centred on the chunk's middle at height zero, use the chunk height as
        /// vertical size, and pad the footprint by CHUNK_BOUNDS_PADDING on each side, e.g. size 32
        /// becomes 36 before conversion.
        /// </summary>
        private Bounds GetBounds(int2 point, int2 size)
        {
            float2 halfSize = new float2(size.x / 2f, size.y / 2f);

            int2 realSize = size + new int2(2 * CHUNK_BOUNDS_PADDING, 2 * CHUNK_BOUNDS_PADDING);

            float3 center = _converter.PointToWorld(point + halfSize);
			float3 entireSize = _converter.PointToWorld(realSize, -1);

			return new Bounds(
                new Vector3(center.x, 0, center.z),
                new Vector3(entireSize.x, _chunkHeight, entireSize.z)
            );
        }

        /// <summary>
        /// Only stores the callback. Render then rebuilds every dirty chunk regardless of culling
        /// and invokes it on the first frame that finds none dirty; a second call before then
        /// replaces the first callback.
        /// </summary>
        public void ForceUpdate(Action completeCallback)
        {
            _fullForceUpdateCompleteCallback = completeCallback;
        }

        /// <summary>
        /// For each point on the line, queues the dirty chunks within radius chunks of that point's
        /// chunk, e.g. radius 1 covers a 3 by 3 block. Chunks that are clean at call time are not
        /// queued, and if none qualify the callback runs at once.
        /// </summary>
        public void ForceUpdateBetween(int2 start, int2 end, int radius, Action completeCallback)
        {
            ForceUpdateEntry entry = new ForceUpdateEntry
            {
                Callback = completeCallback
            };

            int2[] points = _converter.PointsInLine(start, end);

            for (int i = 0; i < points.Length; i++)
            {
                int2 origin = WorldToChunk(points[i]);

                for (int j = -radius; j <= radius; j++)
                {
                    for (int k = -radius; k <= radius; k++)
                    {
                        int2 point = origin + new int2(j, k);

                        if (point.x >= 0 && point.x < _chunkCount.x && point.y >= 0 && point.y < _chunkCount.y)
                            if (!entry.LocationQueue.Contains(point))
                                if (GetChunk(point).IsDirty)
                                    entry.LocationQueue.Enqueue(point);
                    }
                }
            }

            if (entry.LocationQueue.Count > 0)
            {
                _forceUpdateEntries.Add(entry);
            }
            else
            {
                completeCallback?.Invoke();
                entry.Callback = null;
            }
        }

        public void Render(bool useCulling = true, bool enableRendering = true)
        {
            // Per-frame rebuild budget in milliseconds: one display refresh interval (about 16.7
            // ms at 60 Hz), or 200 ms when rendering is off.
            double time = 1000.0 / (enableRendering 
                ? Screen.currentResolution.refreshRateRatio.value 
                : 5.0);
            bool hasDirtyChunk = false;

            _stopwatch.Restart();

            // Entries are served in order. i advances only past an entry that still has work,
            // because removing a finished entry shifts the next one into slot i; once the budget
            // is spent, the remaining entries keep their queues for a later frame.
            for (int i = 0; i < _forceUpdateEntries.Count;)
            {
                ForceUpdateEntry entry = _forceUpdateEntries[i];

                while (entry.LocationQueue.Count > 0 && _stopwatch.Elapsed.TotalMilliseconds < time)
                    UpdateChunk(GetChunk(entry.LocationQueue.Dequeue()));

                if (entry.LocationQueue.Count == 0)
                {
                    entry.Callback?.Invoke();

                    _forceUpdateEntries.RemoveAt(i);
                }
                else 
                    i++;
            }

            // Chunks are re-added every frame before the culling pass; with rendering off this
            // step is skipped, so IsVisible keeps its last value.
            if (enableRendering)
            {
                for (int i = 0; i < All.Length; i++)
                    _culling.AddObject(All[i]);

                _culling.Apply(_camera != null ? _camera : Camera.main);
            }


            for (int i = 0; i < All.Length; i++)
            {
                T chunk = All[i];

                // A chunk is handled when a whole-map forced update is pending, culling is off, or
                // the chunk is visible.
                if (_fullForceUpdateCompleteCallback != null || !useCulling || chunk.IsVisible)
                {
                    if (chunk.IsDirty)
                    {
                        // Dirty chunks past the budget stay dirty for a later frame. hasDirtyChunk
                        // is set even when the rebuild happened now, so the whole-map callback
                        // fires only on a frame that starts with no dirty handled chunks.
                        if (_stopwatch.Elapsed.TotalMilliseconds < time)
                            UpdateChunk(chunk);

                        hasDirtyChunk = true;
                    }

                    if (enableRendering)
                    {
                        for (int j = 0; j < chunk.Meshes.Count; j++)
                        {
                            chunk.Meshes[j].Render(_camera, _layer, _renderOffset);                            
                        }

                        _cullingCallback?.Invoke(chunk, true);
                    }
                }
                else
                {
                    if (enableRendering)
                    {
                        _cullingCallback?.Invoke(chunk, false);
                    }
                }
            }

            // Cleared after the call so the whole-map completion fires once.
            if (_fullForceUpdateCompleteCallback != null && !hasDirtyChunk)
            {
                _fullForceUpdateCompleteCallback();

                _fullForceUpdateCompleteCallback = null;
            }
        }

        /// <summary>
        /// True while any chunk marked dirty has not yet been rebuilt.
        /// </summary>
        public bool isDirty => _dirtyChunkCount > 0;

        /// <summary>
        /// Marks all chunks dirty and counts those that were not, so isDirty holds until they are
        /// rebuilt.
        /// </summary>
        private void HandleQualityChanged()
        {
            for (int i = 0; i < All.Length; i++)
            {
                if (!All[i].IsDirty)
                    _dirtyChunkCount++;

                All[i].IsDirty = true;
            }
        }

        /// <summary>
        /// Removing the handler stops the static event from calling into, and keeping alive, a
        /// disposed manager.
        /// </summary>
        public void Dispose()
        {
            _culling.Dispose();

            CartographyConstants.onQualityChanged -= HandleQualityChanged;
        }
    }

    /// <summary>
    /// Holds one mesh with its draw settings; it draws nothing until a mesh is assigned through
    /// Mesh.
    /// </summary>
    public struct MeshContainer : IDisposable
    {
        private bool _isValid;
        private Mesh _mesh;

        public Mesh Mesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _isValid = true;
            }
        }

        public Material[] Materials;
        public Vector3 Position;
        public bool CastShadows;
        public bool ReceiveShadows;
        public int Layer;

        public void Render(Camera camera, int layer, Vector3 offset)
        {
            if (!_isValid)
                return;

            // A Layer of 0 falls back to the layer the manager passes in.
            int rLayer = Layer == 0 ? layer : Layer;

            // Each submesh is drawn with the material of the same index, so Materials needs at
            // least one entry per submesh.
            for (int j = 0; j < _mesh.subMeshCount; j++)
                Graphics.DrawMesh(_mesh, Position + offset, Quaternion.identity, Materials[j], rLayer, camera, j, null, CastShadows, ReceiveShadows, false);
        }

        /// <summary>
        /// Destroys the mesh object and marks the container invalid, so later Render calls draw
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(_mesh);

            _mesh = null;
            Materials = null;
            _isValid = false;
        }
    }
}
