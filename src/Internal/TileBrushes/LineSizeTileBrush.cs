/*
 * Lays out rows of meshes that each span several tiles, for mountain-like lines. NewLine runs once
 * per row. It splits the row into sections of consecutive set tiles that share one elevation and
 * fills each section with configured sizes. The size is stored at the first tile each mesh covers,
 * and every other tile holds 0. DrawLine is then called per tile index. Only tiles holding a size
 * add a mesh to the combiner; the mesh is centred over its span and nudged on x where the
 * elevation changes at its ends. Each segment reseeds UnityEngine.Random, so the same seed and
 * variation bytes give the same layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Cartography.Common;
using Unity.Mathematics;
using UnityEngine;

using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Line Size (Mountains)")]
    public class LineSizeTileBrush : AbstractMeshTileBrush, ILineTileBrush
    {
        [SerializeField]
        private AbstractMeshTileBrushSettings _meshSettings;

        [Serializable]
        public struct SizeMesh
        {
            /// <summary>
            /// The number of tiles one mesh spans. Initialize adds each entry with Dictionary.Add,
            /// so two entries with the same Size throw there.
            /// </summary>
            public int Size;
            public Mesh[] Meshes;

            public Mesh GetRandomMesh()
            {
                // Meshes must hold at least one mesh, because the integer Random.Range excludes
                // its upper bound and returns 0 for an empty array.
                return Meshes[Random.Range(0, Meshes.Length)];
            }
        }

        [SerializeField]
        private float _randomness = 0.25f;
 
        [SerializeField]
        private SizeMesh[] _sizes;

        [SerializeField]
        private float _offset;

        public bool useRandomColors;
        public Gradient colorGradient;

        /// <summary>
        /// Maps each Size to its entry. DrawLine looks up the stored size here to find the meshes
        /// to pick from.
        /// </summary>
        private Dictionary<int, SizeMesh> _sizeToMesh = new Dictionary<int, SizeMesh>();
        
        private int _maxSize;
        /// <summary>
        /// Holds one slot per tile of the current row: the size of the mesh that starts at that
        /// tile, or 0. It is reallocated only when the row length changes.
        /// </summary>
        private int[] _sizeList;
        private int[] _validSizes;
        /// <summary>
        /// Holds the elevations of the last row passed to NewLine. DrawLine compares a mesh's
        /// elevation with the tiles just before and just after its span.
        /// </summary>
        private byte[] _elevationList;
        
        private const float OFFSET_AT_START_END = 0.33f;

        protected override AbstractMeshTileBrushSettings _internalMeshSettings => _meshSettings;

        public override void Initialize()
        {
            _sizeToMesh.Clear();
            _maxSize = 0;
            
            for (var i = 0; i < _sizes.Length; i++)
            {
                var sizeMesh = _sizes[i];
                _sizeToMesh.Add(sizeMesh.Size, sizeMesh);

                if (sizeMesh.Size > _maxSize)
                {
                    _maxSize = sizeMesh.Size;
                }
            }

            // The sizes are sorted ascending because CalculateSegment and GetRandomFill treat
            // index 0 as the smallest size and pick larger sizes by position.
            _validSizes = _sizeToMesh.Keys.OrderBy(x => x).ToArray();

            if (_validSizes.Length == 0)
            {
                throw new Exception(name + " does not have any valid sizes and will not work");
            }
            
            base.Initialize();
        }

        public void NewLine(bool[] values, byte[] elevations, byte[] variations, int randomSeed)
        {
            // Initialises lazily when NewLine is called before Initialize has produced any sizes.
            if (_sizeList == null || _validSizes == null || _validSizes.Length == 0)
            {
                Initialize();
            }

            if (_sizeList == null || _sizeList.Length != values.Length)
            {
                _sizeList = new int[values.Length];
            }

            // ToArray copies the elevations, so DrawLine still sees this row's values if the
            // caller later reuses the array.
            _elevationList = elevations.ToArray();
            
            CalculateLine(values, _sizeList, variations, _validSizes, randomSeed, elevations);
        }

        private static void CalculateLine(bool[] values, int[] sizeList, byte[] variations, int[] validSizes,
            int randomSeed, byte[] elevations)
        {
            var start = 0;
            for (var i = 0; i < values.Length; i++)
            {
                // Clearing every slot first means tiles that are not set, and tiles in the middle
                // of a mesh, keep a size of 0.
                sizeList[i] = 0;
                
                if (!values[i])
                {
                    continue;
                }

                var elevation = elevations[i];

                // A section breaks wherever a tile is unset or the elevation changes. For example,
                // values T T T F T with elevations 1 1 2 _ 2 give the sections [0..1], [2] and
                // [4].
                var isFirstInSection = i == 0 || elevations[i - 1] != elevation || !values[i - 1];
                var isLastInSection = i == values.Length - 1 || elevations[i + 1] != elevation || !values[i + 1];
                
                if (isFirstInSection)
                {
                    start = i;
                }
                
                if (isLastInSection)
                {
                    // When the section's last tile is reached, the whole section, from its first
                    // tile to this one, is laid out.
                    CalculateSegment(start, i - start + 1, sizeList, variations, validSizes, randomSeed);
                }
            }
        }
        
        private static void CalculateSegment(int start, int length, IList<int> sizeList, byte[] variations, IReadOnlyList<int> validSizes,
            int randomSeed)
        {
            // Important to add variation so that the pattern is NOT symmetrical
            var variation = 0;
            for (var i = start; i < start + length; i++)
            {
                variation += variations[i];
            }
            
            // Important to make sure that it is oriented around the start
            Random.InitState(randomSeed + variation * 10000 + start * 10000 + length * 10000);
            
            if (validSizes == null || validSizes.Count <= 0)
            {
                return;
            }
            
            // This relies on validSizes being sorted ascending, as Initialize orders it.
            var minimum = validSizes[0];
            
            // Short runs of up to 5 tiles take end pieces no larger than the second smallest size,
            // longer runs the third; with fewer sizes the largest there is.
            var maxLeft = validSizes[math.min(length <= 5 ? 1 : 2, validSizes.Count - 1)];
            // The integer Random.Range excludes its upper bound, so adding 1 lets maxLeft itself
            // be drawn.
            var left = Random.Range(minimum, maxLeft + 1);
            var right = Random.Range(minimum, maxLeft + 1);

            var required = left + right;
            // Edge case: If we have the perfect size of a mesh that takes up the whole thing -> Add it
            if (length < required && validSizes.Contains(length))
            {
                sizeList[start] = length;
                return;
            }
            
            // For example, with sizes {1,2,3} and length 8, maxLeft is 3. Drawing left 2 and right
            // 3 puts 2 at start and 3 at start+5, leaving 3 tiles from start+2 for the random
            // fill.
            var indexRight = start + length - right;
            sizeList[start] = left;
            sizeList[indexRight] = right;

            var fillStart = start + left;
            var randomFillLength = (indexRight - fillStart);

            // Fill pieces are placed one after another, each stored at its first tile, until the
            // gap between the two end pieces is used up.
            while (randomFillLength > 0)
            {
                var fill = GetRandomFill(randomFillLength, validSizes);
                sizeList[fillStart] = fill;
                
                randomFillLength -= fill;
                fillStart += fill;
            }
        }
        
        private static int GetRandomFill(int length, IReadOnlyList<int> validSizes)
        {
            // For example, with sizes {1,2,3} and length 5: randomMax is 3 and randomMin is max(1,
            // round(1.35)) = 1. Range(1, 5) draws 1 to 4, and clamping folds 4 into 3, so 3 comes
            // up half the time.
            var randomMax = math.min(length, validSizes.Max());
            var randomMin = math.max(validSizes.Min(), (int)math.round(randomMax * 0.45f));
            
            var randomFill = Random.Range(randomMin, randomMax + 2);
            randomFill = math.clamp(randomFill, randomMin, randomMax);

            // If the drawn value is not a configured size, the loop takes the largest size that is
            // at most randomMin. For example, with sizes {2,5} and length 4, randomMin is 2, so a
            // draw of 3 or 4 becomes 2.
            if (!validSizes.Contains(randomFill))
            {
                // Find closest valid smaller size
                for (var i = validSizes.Count - 1; i >= 0; i--)
                {
                    if (validSizes[i] <= randomMin)
                    {
                        randomFill = validSizes[i];
                        break;
                    }
                }
            }

            return randomFill;
        }
        
        public void DrawLine(Tile tile, ICartographyConverter converter, int index, Modifier modifier)
        {
            if (!Enabled)
            {
                return;
            }
            
            if (_sizeList == null || _validSizes == null)
            {
                Initialize();
            }

            // Only the first tile of each mesh holds a size, so every other tile returns here
            // without drawing.
            var size = _sizeList[index];
            
            if (size <= 0)
            {
                return;
            }

            var elevation = _elevationList[index];
            var prev = _elevationList[index == 0 ? 0 : index - 1];
            // The next elevation is read at the first tile after this mesh's span. The index is
            // capped at length - size so it stays inside the row when the mesh ends at the row's
            // end.
            var next = _elevationList[index >= _sizeList.Length - size ? _sizeList.Length - size : index + size];

            var offsetX = 0f;

            // A neighbour before the mesh that is higher adds 0.165 to the x offset, and one that
            // is lower adds 0.33. A neighbour after it subtracts the same amounts. For example, a
            // lower neighbour before and a higher one after give 0.33 - 0.165 = 0.165.
            if (prev > elevation)
            {
                offsetX += 0.165f;
            }

            if (prev < elevation)
            {
                offsetX += OFFSET_AT_START_END;
            }
            
            if (next > elevation)
            {
                offsetX -= 0.165f;
            }
            
            if (next < elevation)
            {
                offsetX -= OFFSET_AT_START_END;
            }

            // Seeds the converter from the tile before the mesh is chosen and the position is
            // randomised.
            converter.SetRandomSeed(tile.GetRandomSeed(AllowVariations));
            
            var mesh = _sizeToMesh[size].GetRandomMesh();
            // When the mesh is pushed toward +x, the positional randomness is cut to a quarter of
            // _randomness.
            var position = converter.PointToRandomWorld(tile.Point, new TileRandomness { randomness = offsetX > 0 ? _randomness * 0.25f : _randomness }) + HEIGHT_OFFSET * Random.value;
            // Shifting by (size - 1) / 2 centres the mesh over its span. For example, a size-3
            // mesh moves +1, onto its middle tile.
            position.x += (size - 1) / 2f;
            position.z += _offset;
            position += modifier.offset;
            position.x += offsetX;
            
            // Rotation interferes with model export
            var rotation = Quaternion.identity;
            var scale = Vector3.one * modifier.scale;

            if (useRandomColors)
            {
                var color = colorGradient.Evaluate(Random.value);
                _meshCombiner.Add(mesh: mesh, position: position, rotation: rotation, scale: scale, color: color);
            }
            else
            {
                _meshCombiner.Add(mesh: mesh, position: position, rotation: rotation, scale: scale);
            }
        }
    }
}
