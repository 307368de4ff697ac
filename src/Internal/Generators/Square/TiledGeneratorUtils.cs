/*
 * Answers geometry questions about a square-tile map for the terrain generators by wrapping a
 * CartographyRenderer: it looks up tiles and neighbours, turns stored elevation bytes into
 * heights, maps grid points to world positions and casts rays against elevation levels. Grid point
 * (x, y) maps to world x and z, with height on world y. It also picks texture sets and corner
 * normals, and provides static helpers that derive new vertices from existing ones. The neighbour
 * lookup reuses one scratch array, and Dispose drops both that array and the renderer reference,
 * so the utility should not be used after Dispose.
 */
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Cartography.Rendering;
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    /// <summary>
    /// Helper class to enumerate the surrounding coordinates of a given coordinate, on a given distance
    /// </summary>
    public class TiledGeneratorUtils : ITerrainGeneratorUtils, IDisposable
    {
        /// <summary>
        /// Index 0 is the tile itself; indices 1 to 8 step once around the eight surrounding cells
        /// in rotational order. GetNeighbourInDirection indexes this table with a Direction value
        /// cast to int.
        /// </summary>
        static readonly int2[] NEIGHBOURS = new int2[]
        {
            new int2( 0  ,  0  ),
            new int2(-1  ,  0  ),
            new int2(-1  ,  1  ),
            new int2( 0  ,  1  ),
            new int2( 1  ,  1  ),
            new int2( 1  ,  0  ),
            new int2( 1  , -1  ),
            new int2( 0  , -1  ),
            new int2(-1  , -1  ),
        };

        CartographyRenderer _map;
        float _elevationStep;
        int _maxElevations;
        Plane _raycastPlane;
        /// <summary>
        /// Scratch buffer of 8 entries, one per offset except the self entry, reused by every
        /// GetNeighbours call.
        /// </summary>
        Tile[] _tmpNeighbourArray = new Tile[NEIGHBOURS.Length - 1];

        public TiledGeneratorUtils(CartographyRenderer map, float elevationStep, int maxElevations)
        {
            _map = map;
            _elevationStep = elevationStep;
            _maxElevations = maxElevations;
            // Horizontal plane facing up through the origin; Raycast moves it to each elevation
            // level in turn instead of allocating new planes.
            _raycastPlane = new Plane(Vector3.up, Vector3.zero);
        }

        public int MaxElevations => _maxElevations;

        public Tile GetTile(int2 point)
        {
            return _map.GetTile(point);
        }

        /// <summary>
        /// Example: with an elevation step of 0.5, a stored value of 4 becomes a height of 2.
        /// </summary>
        public float ConvertElevation(byte value)
        {
            return _elevationStep * value;
        }

        /// <summary>
        /// Returns the same array instance on every call, so a caller must copy the contents before
        /// calling again if it needs to keep them.
        /// </summary>
        public Tile[] GetNeighbours(Tile tile)
        {
            for (int i = 1; i < NEIGHBOURS.Length; i++)
            {
                int2 p = tile.Point + NEIGHBOURS[i];
                // Cells off the map are filled with the tile itself, so all 8 entries are always
                // set and never null.
                _tmpNeighbourArray[i-1] = _map.IsWithinMap(p) ? _map.GetTile(p) : tile;
            }

            return _tmpNeighbourArray;
        }

        /// <summary>
        /// Converts a point to a WorldPosition
        /// </summary>
        public Vector2 PointToWorld(int2 point)
        {
            return new Vector2(point.x, point.y);
        }

        /// <summary>
        /// Points outside the map count as elevation 0 rather than being rejected.
        /// </summary>
        public float GetElevation(int2 point)
        {
            return _elevationStep * (_map.IsWithinMap(point) ? _map.GetElevation(point) : 0);
        }

        public Tile GetNeighbourInDirection(Tile origin, Direction direction)
        {
            var p = origin.Point + NEIGHBOURS[(int)direction];
            if (_map.IsWithinMap(p))
            {
                return _map.GetTile(p);
            }
            else
            {
                Vector2 wp = PointToWorld(p);
                float elevation = GetElevation(p);

                
                // Its height comes from GetElevation, which is 0 off the map, while the elevation
                // field copies the origin's value.
                return new Tile(
                    point: p,
                    position: new float3(wp.x, elevation, wp.y),
                    worldPositionWithoutLean: new float3(wp.x, elevation, wp.y),
                    elevation: origin.Elevation,
                    theme: origin.Theme,
                    type: origin.Type,
                    customType: origin.CustomType,
                    decoration: origin.Decoration,
                    effect: origin.Effect,
                    road: origin.Road,
                    bridge: origin.Bridge,
                    water: origin.Water,
                    standaloneDecoration: origin.StandaloneDecoration,
                    variation: origin.Variation,
                    isWithinMap: origin.IsWithinMap,
                    tintColor: origin.TintColor,
                    teamColorIndex: origin.TeamColorIndex,
                    allowBrushes: origin.AllowBrushes,
                    seedOffset: _map.GetSeedOffset()
                );
            }
        }

        public Vector3 GetRandomPositionWithinTile(Tile tile, float randomness)
        {
            // Each offset lies in [-0.5, 0.5) times randomness, so a randomness of 1 spreads
            // points across one full cell around the centre, and 0 returns the centre.
            var x = UnityEngine.Random.Range(-0.5f, 0.5f) * randomness;
            var z = UnityEngine.Random.Range(-0.5f, 0.5f) * randomness;
            return new Vector3(tile.position.x + x , tile.position.y, tile.position.z + z);
        }

        /// <summary>
        /// Tests horizontal planes from the highest elevation level down to 0 and returns the first
        /// cell whose stored elevation equals the level being tested. Example: with a step of 0.5
        /// and 4 levels, planes at y = 2, 1.5, 1, 0.5 and 0 are tried in that order.
        /// </summary>
        public bool Raycast(Ray ray, out int2 hit)
        {
            for (int i = _maxElevations; i >= 0; i--)
            {
                _raycastPlane.SetNormalAndPosition(Vector3.up, ((float)i) * _elevationStep * Vector3.up);
                var distance = 0f;
                // Plane.Raycast fails when the ray is parallel to the plane or the plane lies
                // behind the ray origin; that level is then skipped.
                if (_raycastPlane.Raycast(ray, out distance))
                {
                    var pos = ray.origin + (ray.direction * distance);
                    var p = new int2(Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z));
                    // The hit is rounded to the nearest grid point. It counts only if that cell's
                    // elevation matches this level, so a ray passing over lower ground keeps
                    // searching further down.
                    if (_map.IsWithinMap(p) && _map.GetElevation(p) == i)
                    {
                        hit = p;
                        return true;
                    }
                }
            }
            // When no level matches, hit is set to int2.zero, so callers must check the return
            // value.
            hit = int2.zero;
            return false;
        }

        /// <summary>
        /// Point half a unit along world x from the tile's position, at the same depth.
        /// </summary>
        public Vector2 GetXPosition(Tile tile)
        {
            return new Vector2(tile.position.x + 0.5f, tile.position.z);
        }

        public Vector2 GetXPosition(Vertice v)
        {
            // Vertice positions are 3D like tile positions, so z is the map's depth axis.
            return new Vector2(v.Position.x + 0.5f, v.Position.z);
        }

        /// <summary>
        /// Point half a unit along world z from the tile's position, the depth axis counterpart of
        /// GetXPosition.
        /// </summary>
        public Vector2 GetYPosition(Tile tile)
        {
            return new Vector2(tile.position.x, tile.position.z + 0.5f);
        }

        public Vector2 GetYPosition(Vertice v)
        {
            return new Vector2(v.Position.x, v.Position.z + 0.5f);
        }

        public TextureSet GetTextureSet(Tile tile)
        {
            return _map.GetTextureSet(tile.Theme, tile.Type, tile.Road);
        }

        /// <summary>
        /// When flipCliff is set, the cliff texture comes from tile2 and terrain, road and both
        /// water layers come from tile1; otherwise only tile1 is used.
        /// </summary>
        public TextureSet GetTextureSet(Tile tile1, Tile tile2, bool flipCliff)
        {
            if (flipCliff)
            {
                TextureSet ts1 = _map.GetTextureSet(tile1.Theme, tile1.Type, tile1.Road);
                TextureSet ts2 = _map.GetTextureSet(tile2.Theme, tile2.Type, tile2.Road);

                return new TextureSet(
                    ts1.Terrain,
                    ts2.Cliff,
                    ts1.Road,
                    ts1.WaterShallow,
                    ts1.WaterDeep
                );
            }

            return _map.GetTextureSet(tile1.Theme, tile1.Type, tile1.Road);
        }

        /// <summary>
        /// Scores 1 to 14 map to horizontal directions in the xz plane. Diagonals have components
        /// of ±0.5 and axis directions have length 1; for example, 5 gives +x and 12 gives -z.
        /// Every other score, including 0 and 15, yields straight up.
        /// </summary>
        public Vector3 GetScoreNormal(int score)
        {
            switch (score)
            {
                case 1:
                case 7:
                case 6:
                    return new Vector3(0.5f, 0, 0.5f);
                case 2:
                case 11:
                case 9:
                    return new Vector3(-0.5f, 0, 0.5f);
                case 4:
                case 13:
                    return new Vector3(0.5f, 0, -0.5f);
                case 8:
                case 14:
                    return new Vector3(-0.5f, 0, -0.5f);
                case 3:
                    return new Vector3(0, 0, +1.0f);
                case 5:
                    return new Vector3(1, 0, 0);
                case 10:
                    return new Vector3(-1, 0, 0);
                case 12:
                    return new Vector3(0, 0, -1);
                default:
                    return new Vector3(0, 1, 0);
            }
        }

        /// <summary>
        /// The result keeps a's other fields and moves only the position. The default amount of 0.5
        /// gives the midpoint.
        /// </summary>
        public static Vertice GetInBetween(Vertice a, Vertice b, float amount = 0.5f)
        {
            Vertice original = a;
            original.Position = Vector3.Lerp(a.Position, b.Position, amount);
            return original;
        }

        /// <summary>
        /// Only the alpha changes; with the default, the vertex becomes fully transparent.
        /// </summary>
        public static Vertice GetOccluded(Vertice a, float amount = 0.0f)
        {
            Vertice original = a;
            original.Alpha = amount;
            return original;
        }

        /// <summary>
        /// The position is a lerp from a to b, pushed cAmount along the direction of c. Example:
        /// a=(0,0,0), b=(2,0,0), abAmount 0.5, c=(0,5,0), cAmount 0.2 gives (1,0.2,0). A zero c
        /// adds nothing, because normalizing a zero vector gives zero.
        /// </summary>
        public static Vertice GetLerpedVector(Vertice a, Vertice b, Vector3 c, float abAmount, float cAmount)
        {
            Vertice ab = GetInBetween(a, b, abAmount);
            Vector3 cAmt = c.normalized * cAmount;
            Vertice original = a;
            original.Position = (ab.Position + cAmt);
            return original;
        }

        public bool IsWithinMap(int2 point)
        {
            return _map.IsWithinMap(point);
        }

        public void Dispose()
        {
            _map = null;
            _tmpNeighbourArray = null;
        }
    }
}
